// Stand-in for the workflow engine's client SDK (BPM.Client.BPMProcess): a process of the engine's store.
namespace BPM.Client
{
    public class BPMProcess
    {
        public string Name { get; set; }
    }
}
