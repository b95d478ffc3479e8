namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Themes
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// The lowercase userId is the column name as spelled.
        /// </summary>
        public int? userId { get; set; }
    }
}
