/*
 * Maps a stored file with its bytes, owner name and GUID.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Files
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string FileName { get; set; }
        public byte[] Data { get; set; }
        public Guid GUID { get; set; }
        /// <summary>
        /// Non-nullable and datetime2, so an unset value saves as DateTime.MinValue.
        /// </summary>
        public DateTime DateTime { get; set; }
        public int Type { get; set; }
    }
}
