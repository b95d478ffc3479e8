/*
 * Maps a link of a form to a menu by ids only; no relationship is configured.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Menu_Form
    {
        public int Id { get; set; }
        public int MenuId { get; set; }
        public int FormId { get; set; }
    }
}
