/*
 * Maps a main-menu row, which menu categories may point to through MainMenuId.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_MainMenus
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public string Detail { get; set; }
        public int? Owner { get; set; }
    }
}
