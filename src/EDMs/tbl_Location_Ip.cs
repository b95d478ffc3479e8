/*
 * Maps a row that pairs a numeric range From..To with a Country name.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Location_Ip
    {
        public int Id { get; set; }
        public double From { get; set; }
        public double To { get; set; }
        public string Country { get; set; }
    }
}
