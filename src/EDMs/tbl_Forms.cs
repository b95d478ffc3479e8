/*
 * Maps a form definition row.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Forms
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        public string TableName { get; set; }
        /// <summary>
        /// CreateDate and EditedDate are non-nullable datetime2 values, so unset dates save as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime CreateDate { get; set; }
        public DateTime EditedDate { get; set; }
        public int? Owner { get; set; }
        public int? Edited { get; set; }
        public string UrlName { get; set; }
        /// <summary>
        /// A nullable bool, so null, false and true are three distinct stored states.
        /// </summary>
        public bool? Publish { get; set; }
        public byte[] Sign { get; set; }
        public string ColumnNameMap { get; set; }
        public int SystemType { get; set; }
        public int? PackageId { get; set; }
    }
}
