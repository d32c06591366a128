using System;

namespace PrideNex.Client
{
    /// <summary>
    /// A workflow task, or a pending step of one, as the task queries return it.
    /// </summary>
    public class NSTaskEntity
    {
        public int TaskID { get; set; }
        public int StepID { get; set; }
        public string ProcessName { get; set; }
        public string StepName { get; set; }
        public string SerialNum { get; set; }
        public string State { get; set; }
        public string Description { get; set; }
        public string OwnerAccount { get; set; }
        public string OwnerUserName { get; set; }
        public string OwnerFullName { get; set; }
        public string OwnerPosition { get; set; }
        public string AgentAccount { get; set; }
        public string CreatDepartment { get; set; }
        public string OwnterDepartmentFullName { get; set; }
        public DateTime? CreateAt { get; set; }
        public DateTime? ReceiveAt { get; set; }
        public DateTime? FinishAt { get; set; }
        public int Share { get; set; }
        public int UrgentLevel { get; set; }
        public string NodePath { get; set; }
        public string Context { get; set; }
        /// <summary>0 for a task of the workflow engine, else the third system it comes from.</summary>
        public int SystemType { get; set; }
    }
}
