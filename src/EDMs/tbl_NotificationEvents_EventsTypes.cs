/*
 * An event and event type pair; the pair is the key, so it is stored at most once.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_NotificationEvents_EventsTypes
    {
        public int NotificationEventId { get; set; }
        public int EventType { get; set; }
    }
}
