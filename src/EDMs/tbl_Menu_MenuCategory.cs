/*
 * Maps a menu's membership in a category, ordered by Order.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Menu_MenuCategory
    {
        public int Id { get; set; }
        public int Order { get; set; }
        public int MenuId { get; set; }
        /// <summary>
        /// Required through the context; the category has no back-collection.
        /// </summary>
        public int MenuCategoryId { get; set; }

        public virtual tbl_Menus tbl_Menus { get; set; }
        public virtual tbl_MenuCategories tbl_MenuCategories { get; set; }
    }
}
