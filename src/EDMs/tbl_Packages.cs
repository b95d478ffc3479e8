/*
 * Maps a package row; Parent is a nullable int with no configured relationship.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Packages
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? Parent { get; set; }
        public int Scope { get; set; }
        /// <summary>
        /// A non-nullable flag, false for new rows.
        /// </summary>
        public bool Trash { get; set; }
        public int? Owner { get; set; }
    }
}
