/*
 * An event and alert type pair. With no Id, the pair is the key, so duplicates conflict.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_NotificationEvents_AlertTypes
    {
        public int NotificationEventId { get; set; }
        public int AlertType { get; set; }
    }
}
