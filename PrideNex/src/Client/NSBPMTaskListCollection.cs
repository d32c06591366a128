using System.Data;

namespace PrideNex.Client
{
    /// <summary>
    /// A to-do list of workflow steps; in its shared form, the tasks shared with an account.
    /// </summary>
    public class NSBPMTaskListCollection : NSList<NSTaskEntity>
    {
        public NSBPMTaskListCollection()
        {
        }

        public NSBPMTaskListCollection(bool shared)
        {
            IsShareTask = shared;
        }

        public bool IsShareTask { get; private set; }

        /// <summary>Adds a task for each row.</summary>
        public void Read(DataTable dt)
        {
            Fill(dt);
            RecodeCount = Count;
        }
    }
}
