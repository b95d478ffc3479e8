namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_TwoFactorLoginHistory
    {
        public int Id { get; set; }
        public DateTime? Date { get; set; }
        /// <summary>
        /// The lowercase names match the column names as spelled.
        /// </summary>
        public int? userId { get; set; }
        public bool? result { get; set; }
    }
}
