// Stand-in for the workflow engine's client SDK (BPM.StoreZoneType): the zone of the engine's store to read.
namespace BPM
{
    public enum StoreZoneType
    {
        Develope
    }
}
