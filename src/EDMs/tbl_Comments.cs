/*
 * Maps one comment row. Comments form reply trees through ParentId, and each may name its owning
 * user.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Comments
    {
        public tbl_Comments()
        {
            // The reply set starts empty for new comments.
            this.tbl_Comments1 = new HashSet<tbl_Comments>();
        }

        public int Id { get; set; }
        /// <summary>
        /// Non-nullable and mapped to datetime2, so an unset value saves as DateTime.MinValue.
        /// </summary>
        public DateTime EditedDate { get; set; }
        public int? Owner { get; set; }
        public int? ChartId { get; set; }
        public int? ChartVersion { get; set; }
        public int? DatasourceVersion { get; set; }
        public string Label { get; set; }
        public string Measure { get; set; }
        public double? Value { get; set; }
        public string WhereHash { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Null for a top-level comment; otherwise it holds the Id of the comment replied to.
        /// </summary>
        public int? ParentId { get; set; }

        /// <summary>
        /// Loaded through Owner; it stays null when Owner is null.
        /// </summary>
        public virtual security_Users security_Users1 { get; set; }
        public virtual ICollection<tbl_Comments> tbl_Comments1 { get; set; }
    }
}
