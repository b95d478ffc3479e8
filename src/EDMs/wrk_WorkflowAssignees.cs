namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class wrk_WorkflowAssignees
    {
        /// <summary>
        /// Only Id is non-nullable; every other column may be null, so readers must check for a
        /// value first.
        /// </summary>
        public long Id { get; set; }
        public int? UserId { get; set; }
        public long? InstanceId { get; set; }
        public DateTime? SeenDateTime { get; set; }
        public DateTime? SeenDate { get; set; }
        public int? Action { get; set; }
        public string State { get; set; }
    }
}
