// Stand-in for the workflow engine's client SDK (BPM.BPMObjectNameCollection): a list of folder or process names.
namespace BPM
{
    public class BPMObjectNameCollection : System.Collections.Generic.List<string>
    {
    }
}
