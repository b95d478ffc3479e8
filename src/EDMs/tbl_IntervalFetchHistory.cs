/*
 * Maps one fetch run of a data source: its range, affected row count and duration. No relationship
 * is configured for DatasourceId.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_IntervalFetchHistory
    {
        public int Id { get; set; }
        public int DatasourceId { get; set; }
        /// <summary>
        /// From and To are stored as text, not dates.
        /// </summary>
        public string From { get; set; }
        public string To { get; set; }
        public int EffectedRows { get; set; }
        public long Duration { get; set; }
        public DateTime ExecuteDate { get; set; }
    }
}
