namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Version
    {
        /// <summary>
        /// The only column and the key. The caller must supply it, since it is not generated.
        /// </summary>
        public int version { get; set; }
    }
}
