namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_ResetPassword
    {
        public int Id { get; set; }
        public DateTime? Date { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Nullable UserId with no mapped relationship.
        /// </summary>
        public int? UserId { get; set; }
    }
}
