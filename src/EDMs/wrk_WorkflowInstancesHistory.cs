namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class wrk_WorkflowInstancesHistory
    {
        /// <summary>
        /// Every column but Id is nullable. The earlier-state fields here are named PreviousState,
        /// PreviousStateName and PreviousStateType, unlike the Prev names on wrk_WorkflowInstances,
        /// so copying between the two must map them by hand.
        /// </summary>
        public long Id { get; set; }
        public DateTime? CreateDateTime { get; set; }
        public DateTime? SeenDateTime { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? SeenDate { get; set; }
        public int? EditUser { get; set; }
        public long? ProcessId { get; set; }
        public long? ProcessInsanceId { get; set; }
        public string Desc { get; set; }
        public string State { get; set; }
        public string StateName { get; set; }
        public int? StateType { get; set; }
        public string PreviousState { get; set; }
        public string PreviousStateName { get; set; }
        public int? PreviousStateType { get; set; }
        public long? FormRowId { get; set; }
        public long? FormRowDataVerionId { get; set; }
        public long? FormId { get; set; }
    }
}
