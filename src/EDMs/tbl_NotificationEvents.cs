/*
 * Maps a notification event on an object. Its event types and alert types are child rows keyed by
 * pair, and its recipient roles and users are one-way join tables.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_NotificationEvents
    {
        /// <summary>
        /// All four sets start empty so a new event can be filled before saving.
        /// </summary>
        public tbl_NotificationEvents()
        {
            this.tbl_NotificationEvents_EventsTypes = new HashSet<tbl_NotificationEvents_EventsTypes>();
            this.tbl_NotificationEvents_AlertTypes = new HashSet<tbl_NotificationEvents_AlertTypes>();
            this.security_Roles = new HashSet<security_Roles>();
            this.security_Users = new HashSet<security_Users>();
        }

        public int Id { get; set; }
        public DateTime? Date { get; set; }
        public int ObjectId { get; set; }
        public string color { get; set; }
        public int ObjectType { get; set; }

        /// <summary>
        /// Each entry is one (event, event type) key.
        /// </summary>
        public virtual ICollection<tbl_NotificationEvents_EventsTypes> tbl_NotificationEvents_EventsTypes { get; set; }
        /// <summary>
        /// Each entry is one (event, alert type) key.
        /// </summary>
        public virtual ICollection<tbl_NotificationEvents_AlertTypes> tbl_NotificationEvents_AlertTypes { get; set; }
        /// <summary>
        /// Stored in tbl_NotificationEvents_Roles.
        /// </summary>
        public virtual ICollection<security_Roles> security_Roles { get; set; }
        /// <summary>
        /// Stored in tbl_NotificationEvents_Users.
        /// </summary>
        public virtual ICollection<security_Users> security_Users { get; set; }
    }
}
