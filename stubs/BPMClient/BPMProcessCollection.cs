// Stand-in for the workflow engine's client SDK (BPM.Client.BPMProcessCollection).
namespace BPM.Client
{
    public class BPMProcessCollection : System.Collections.Generic.List<BPMProcess>
    {
    }
}
