namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class wrk_Workflows
    {
        /// <summary>
        /// wrk_WorkflowInitiators starts as an empty HashSet, so a new workflow can take initiators
        /// without a null check. The property is settable, so code must not assume it is still that
        /// set.
        /// </summary>
        public wrk_Workflows()
        {
            this.wrk_WorkflowInitiators = new HashSet<wrk_WorkflowInitiators>();
        }

        public long Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public DateTime? CreateDateTime { get; set; }
        public DateTime? EditDateTime { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? EditDate { get; set; }
        public string Model { get; set; }
        public int? Form { get; set; }
        public long? Datasource { get; set; }
        public long? DatasourceUniversal { get; set; }
        public int? Owner { get; set; }
        public int? EditUser { get; set; }

        public virtual ICollection<wrk_WorkflowInitiators> wrk_WorkflowInitiators { get; set; }
    }
}
