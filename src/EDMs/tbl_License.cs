/*
 * Maps a row holding a license as a single text value.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_License
    {
        public int Id { get; set; }
        public string License { get; set; }
    }
}
