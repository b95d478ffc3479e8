namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Versions
    {
        public int Id { get; set; }
        public int Type { get; set; }
        public int ObjectId { get; set; }
        public int Action { get; set; }
        /// <summary>
        /// This is a table separate from tbl_Version. The lowercase date and user match the
        /// columns.
        /// </summary>
        public DateTime date { get; set; }
        public int? user { get; set; }
        public string Content { get; set; }
    }
}
