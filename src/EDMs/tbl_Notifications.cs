/*
 * Maps one notification delivered to a user. It names a chart and a menu by id, with no configured
 * relationships.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_Notifications
    {
        public int Id { get; set; }
        /// <summary>
        /// Non-nullable and datetime2.
        /// </summary>
        public DateTime DateTime { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Non-nullable, so a new notification starts as false.
        /// </summary>
        public bool Readed { get; set; }
        public int ChartId { get; set; }
        public int MenuId { get; set; }
        public string AlertTitle { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// Holds ReportActionTyep values as a plain int; cast to read them.
        /// </summary>
        public int Type { get; set; }
        public string Color { get; set; }

        /// <summary>Values of Type; rows written before the column existed default to 0.</summary>
        public enum ReportActionTyep
        {
            ChartAlert = 0,
            Ad_hoc = 1
        }
    }
}
