/*
 * Maps a data-source row. It is linked to charts through a join table and owns its partition rows.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_DataSources
    {
        /// <summary>
        /// Empty sets let a new data source take charts or partitions before saving.
        /// </summary>
        public tbl_DataSources()
        {
            this.tbl_Charts = new HashSet<tbl_Charts>();
            this.tbl_Partitions = new HashSet<tbl_Partitions>();
        }

        /// <summary>
        /// A long key. tbl_Partitions.DataSourceId and tbl_OlapCalculatedColumn.DatasourceId are
        /// long to match it.
        /// </summary>
        public long Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int AutoReresh { get; set; }
        public DateTime? LastRefresh { get; set; }
        public string Detail { get; set; }
        public string TableName { get; set; }
        public string Schema { get; set; }
        public string UniqueId { get; set; }
        public int? PackageId { get; set; }
        public bool Trash { get; set; }
        public int? Owner { get; set; }
        public string Schedule { get; set; }
        public int SystemType { get; set; }
        /// <summary>
        /// Non-nullable, so a new row saves version 0 unless set.
        /// </summary>
        public int Version { get; set; }
        public string MetaInfo { get; set; }
        public byte[] Sign { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? UpdateDate { get; set; }
        public string FormDetail { get; set; }
        public int ModelType { get; set; }
        public string SchemaExtra { get; set; }

        /// <summary>
        /// Many-to-many through tbl_DataSource_Chart; the right key column DatasourceNewId holds
        /// this Id.
        /// </summary>
        public virtual ICollection<tbl_Charts> tbl_Charts { get; set; }
        /// <summary>
        /// Partition rows require this data source, and deleting through EF needs them handled
        /// first.
        /// </summary>
        public virtual ICollection<tbl_Partitions> tbl_Partitions { get; set; }

        /// <summary>Values of Type (see BLL.Process.DataSources.Types).</summary>
        public enum DataSourceType
        {
            /// <summary>A table in the application database (DataSources.Types.MSSQL).</summary>
            db_table = 2
        }

        /// <summary>Values of SystemType (see BLL.Process.DataSources.SystemType).</summary>
        public enum SystemTypeEnum
        {
            /// <summary>
            /// Only the values that code names are declared. The column is a plain int, so rows
            /// with other values still load, cast to this enum.
            /// </summary>
            workflow = 7
        }
    }
}
