/*
 * Maps one kpi_Dimentions row, keyed by Id by EF convention.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class kpi_Dimentions
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
    }
}
