/*
 * Maps a menu row. Its category memberships are link rows configured in the context.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Menus
    {
        public tbl_Menus()
        {
            // Starts the category links empty for a new menu.
            this.tbl_Menu_MenuCategory = new HashSet<tbl_Menu_MenuCategory>();
        }

        public int Id { get; set; }
        /// <summary>
        /// A plain int besides the link rows; the context attaches no relationship to it.
        /// </summary>
        public int MenuCategoryId { get; set; }
        public string Name { get; set; }
        public string Link { get; set; }
        public int? Type { get; set; }
        public string Detail { get; set; }
        public int Order { get; set; }
        public int? Owner { get; set; }
        public byte[] Sign { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? UpdateDate { get; set; }
        public string Purpose { get; set; }
        public string BusinessBranch { get; set; }
        public string BusinessSubBranch { get; set; }
        public int? Analyst { get; set; }
        /// <summary>
        /// Active and ShowWhenInactive are independent non-nullable flags.
        /// </summary>
        public bool Active { get; set; }
        public bool ShowWhenInactive { get; set; }
        public bool showTitleFullscreen { get; set; }
        public bool showTitle { get; set; }

        /// <summary>
        /// Link rows that require this menu through their MenuId.
        /// </summary>
        public virtual ICollection<tbl_Menu_MenuCategory> tbl_Menu_MenuCategory { get; set; }
    }
}
