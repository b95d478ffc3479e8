/*
 * Maps one audit log entry.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Logs
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string ClientIp { get; set; }
        public string ClientAgent { get; set; }
        public string EntityType { get; set; }
        public string Operation { get; set; }
        public string ResultCode { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Sign is raw bytes stored with the row.
        /// </summary>
        public byte[] Sign { get; set; }
        /// <summary>
        /// Date and Time are separate columns; the context's datetime2 rule covers Date only.
        /// </summary>
        public DateTime? Date { get; set; }
        /// <summary>
        /// A TimeSpan maps to SQL Server's time type.
        /// </summary>
        public TimeSpan? Time { get; set; }
        public string Subject { get; set; }
        public string Url { get; set; }
    }
}
