/*
 * Maps one partition of a data source. It has no Id; the context keys it by DataSourceId and
 * PartitionIndex.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Partitions
    {
        public long DataSourceId { get; set; }
        public int PartitionIndex { get; set; }
        /// <summary>
        /// Nullable until a refresh is recorded.
        /// </summary>
        public DateTime? LastRefresh { get; set; }
    }
}
