/*
 * Maps a chart row. Its data sources and menu placements are relationships configured in the
 * context; the other properties are plain columns.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Charts
    {
        /// <summary>
        /// Empty sets let a new chart take data sources or menu links before it is saved.
        /// </summary>
        public tbl_Charts()
        {
            this.tbl_DataSources = new HashSet<tbl_DataSources>();
            this.tbl_Menu_Chart = new HashSet<tbl_Menu_Chart>();
        }

        public int Id { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string Measurs { get; set; }
        public string SeriesLevel { get; set; }
        public string Kpis { get; set; }
        public string Hierarchies { get; set; }
        public string Provisions { get; set; }
        public string CubeName { get; set; }
        public string Detail { get; set; }
        public string Description { get; set; }
        public int? UserId { get; set; }
        public DateTime? LastModifiedTime { get; set; }
        public string Uniquename { get; set; }
        public int? OwnerUser { get; set; }
        public int? PackageId { get; set; }
        public bool Trash { get; set; }
        /// <summary>
        /// Non-nullable, so a new chart saves version 0 unless set.
        /// </summary>
        public int Version { get; set; }
        public int? LastVersionChartId { get; set; }
        public bool IsCustom { get; set; }
        public byte[] Sign { get; set; }
        public bool ExportApi { get; set; }
        /// <summary>
        /// A new instance holds Guid.Empty until it is assigned, and that value is saved as is.
        /// </summary>
        public Guid ApiKey { get; set; }

        /// <summary>
        /// Many-to-many through tbl_DataSource_Chart.
        /// </summary>
        public virtual ICollection<tbl_DataSources> tbl_DataSources { get; set; }
        /// <summary>
        /// The link rows require this chart through their ChartId.
        /// </summary>
        public virtual ICollection<tbl_Menu_Chart> tbl_Menu_Chart { get; set; }
    }
}
