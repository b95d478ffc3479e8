/*
 * Maps a menu category. It may belong to a main menu and is linked to menus through
 * tbl_Menu_MenuCategory.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_MenuCategories
    {
        public int Id { get; set; }
        public int? MainMenuId { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int Order { get; set; }
        public byte[] Sign { get; set; }
        public int? Owner { get; set; }

        /// <summary>
        /// Stays null when MainMenuId is null.
        /// </summary>
        public virtual tbl_MainMenus tbl_MainMenus { get; set; }
    }
}
