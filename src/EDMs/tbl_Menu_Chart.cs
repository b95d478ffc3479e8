/*
 * Maps a placement of a chart on a menu, with navigation to both sides.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Menu_Chart
    {
        public int Id { get; set; }
        public int MenuId { get; set; }
        public int ChartId { get; set; }
        public string Detail { get; set; }

        /// <summary>
        /// A required relationship through MenuId; tbl_Menus has no collection of these rows.
        /// </summary>
        public virtual tbl_Menus tbl_Menus { get; set; }
        public virtual tbl_Charts tbl_Charts { get; set; }
    }
}
