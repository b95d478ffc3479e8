/*
 * Maps a calculated table, with a nullable data source, owner and date.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_OlapCalculatedTables
    {
        public int Id { get; set; }
        public long? DatasourceId { get; set; }
        public int? Owner { get; set; }
        public DateTime? Date { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Formula is plain text.
        /// </summary>
        public string Formula { get; set; }
    }
}
