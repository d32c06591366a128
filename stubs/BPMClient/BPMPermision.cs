// Stand-in for the workflow engine's client SDK (BPM.BPMPermision): a right an account holds on a process.
namespace BPM
{
    public enum BPMPermision
    {
        Run
    }
}
