namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class wrk_WorkflowStateNames
    {
        /// <summary>
        /// TaskId is a string, unlike the numeric Id and ProcessId beside it.
        /// </summary>
        public long Id { get; set; }
        public long? ProcessId { get; set; }
        public string TaskId { get; set; }
        public string TaskName { get; set; }
    }
}
