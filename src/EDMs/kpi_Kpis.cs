/*
 * Maps one kpi_Kpis row keyed by Id. The context configures no relationships for it, so Parent and
 * Link are plain integers that EF never checks against another row.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class kpi_Kpis
    {
        public int Id { get; set; }
        /// <summary>
        /// Non-nullable, so every row stores some value; a new instance starts at 0.
        /// </summary>
        public int Parent { get; set; }
        public int rowOrder { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public int? Period { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public double? Weight { get; set; }
        public string Aggregation { get; set; }
        public int? Link { get; set; }
        public string DataMode { get; set; }
    }
}
