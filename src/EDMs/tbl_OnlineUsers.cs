/*
 * Maps an online session of a user, with its token and agent; UserId has no configured
 * relationship.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_OnlineUsers
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// LastLogin and LastActivity are nullable datetime2.
        /// </summary>
        public DateTime? LastLogin { get; set; }
        public DateTime? LastActivity { get; set; }
        public string Token { get; set; }
        public string Agent { get; set; }
        public int Type { get; set; }
    }
}
