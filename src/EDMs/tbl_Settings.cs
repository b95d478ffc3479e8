namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Settings
    {
        public int Id { get; set; }
        public string Log { get; set; }
        /// <summary>
        /// DefaultRole is a plain nullable int with no mapped relationship.
        /// </summary>
        public int? DefaultRole { get; set; }
        public string JsonProps { get; set; }
        public int? Language { get; set; }
        public string Brand { get; set; }
        public string Mail { get; set; }
    }
}
