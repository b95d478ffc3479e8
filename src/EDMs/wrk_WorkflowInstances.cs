namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class wrk_WorkflowInstances
    {
        /// <summary>
        /// Only Id is non-nullable. Nothing in this class keeps State, StateName and StateType
        /// consistent with the matching Prev fields, so any code that moves a state must set both
        /// sets itself.
        /// </summary>
        public long Id { get; set; }
        public DateTime? CreateDateTime { get; set; }
        public DateTime? EditDateTime { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? EditDate { get; set; }
        public int? Owner { get; set; }
        public int? EditUser { get; set; }
        public long? ProcessId { get; set; }
        public string Desc { get; set; }
        public string State { get; set; }
        public string StateName { get; set; }
        public int? StateType { get; set; }
        public string PrevState { get; set; }
        public string PrevStateName { get; set; }
        public int? PrevStateType { get; set; }
        public long? FormRowId { get; set; }
        public long? FormRowDataVerionId { get; set; }
        public long? FormId { get; set; }
        public string KeyValue { get; set; }
    }
}
