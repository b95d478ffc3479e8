/*
 * Maps one login attempt.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_LoginHistory
    {
        public int Id { get; set; }
        public DateTime? Date { get; set; }
        /// <summary>
        /// Lower-case property names map to columns of the same spelling.
        /// </summary>
        public string username { get; set; }
        /// <summary>
        /// Nullable, so an attempt may have no recorded result.
        /// </summary>
        public bool? result { get; set; }
        public string UserAgent { get; set; }
        public string detail { get; set; }
        public string IP { get; set; }
        public int Type { get; set; }
    }
}
