/*
 * Maps an alert row that names a chart by ChartId and optionally a JobId; the context configures
 * no relationships for it.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Alerts
    {
        public int Id { get; set; }
        public int ChartId { get; set; }
        public Guid? JobId { get; set; }
        public string Detail { get; set; }
    }
}
