/*
 * Maps a calculated column of a data source. DatasourceId is long to match tbl_DataSources.Id, but
 * no relationship is configured.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_OlapCalculatedColumn
    {
        public int Id { get; set; }
        public long DatasourceId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so a column may have no data type.
        /// </summary>
        public int? DataType { get; set; }
        public string Formula { get; set; }
        public int FormulaType { get; set; }
        public int ColumnType { get; set; }
    }
}
