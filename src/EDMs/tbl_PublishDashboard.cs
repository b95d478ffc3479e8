/*
 * Maps one published dashboard: a menu, a user, an enable flag and a Url.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_PublishDashboard
    {
        public int Id { get; set; }
        public int MenuId { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Nullable, so a published dashboard may name no alternate user.
        /// </summary>
        public int? AlternateSystemUser { get; set; }
        public bool Enable { get; set; }
        public string Url { get; set; }
    }
}
