namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class wrk_WorkflowInitiators
    {
        /// <summary>
        /// Only Id is required; ProcessId, UserId and RoleId may each be null.
        /// </summary>
        public long Id { get; set; }
        public long? ProcessId { get; set; }
        public int? UserId { get; set; }
        public int? RoleId { get; set; }
    }
}
