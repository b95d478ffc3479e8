/*
 * Classes that mirror the JSON kept in a chart's Detail: datasource id, chart type, chart
 * properties with alerts and export settings, and notification settings. Clone edits the alerts
 * under chartProp in this shape directly. ChartTypeInfo has value equality on id and isCustom.
 * NotificationData can also be built from the tbl_NotificationEvents rows for one object.
 */
using System.Collections.Generic;
using System.Linq;
using BLL.Process.Alert;

namespace BLL.Process
{
    public class ChartDetail
    {
        public string datasourceId { get; set; }
        public ChartTypeInfo chartType { get; set; }
        public ChartProps chartProp { get; set; }
        public ManagementOnly managementOnly { get; set; }
    }

    public class ChartTypeInfo
    {
        public int id { get; set; }
        public bool isCustom { get; set; }

        /// <summary>
        /// Instances are equal only when both id and isCustom match and the runtime types are the
        /// same, so a subclass instance never equals a base one.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            var p = (ChartTypeInfo)obj;
            if (this.isCustom == p.isCustom && this.id == p.id)
            {
                return true;
            }
            else return false;
        }

        public override int GetHashCode()
        {
            // Combines id with isCustom, so objects equal under Equals get equal hashes; unchecked
            // lets the multiply wrap instead of throwing on overflow.
            unchecked { return (id * 397) ^ isCustom.GetHashCode(); }
        }
    }

    public class ManagementOnly
    {
        public NotificationData notifications { get; set; }
    }

    public class NotificationData
    {
        public bool enable { get; set; }
        public List<NotificationItem> items { get; set; }

        /// <summary>
        /// Builds one item per notification event row for the object, with its alert types, event
        /// types, user ids and role ids; enable is true exactly when at least one row exists.
        /// </summary>
        public static NotificationData getFromDb(int objectId, EDMs.DashboardAppDataEntities db)
        {
            var lst = db.tbl_NotificationEvents.Where(m => m.ObjectId == objectId)
                .Select(m => new NotificationItem
                {
                    color = m.color,
                    types = m.tbl_NotificationEvents_AlertTypes.Select(r => r.AlertType).ToList(),
                    events = m.tbl_NotificationEvents_EventsTypes.Select(r => r.EventType).ToList(),
                    users = m.security_Users.Select(r => r.Id).ToList(),
                    roles = m.security_Roles.Select(r => r.Id).ToList()
                })
                .ToList();
            return new NotificationData { enable = lst.Count > 0, items = lst };
        }
    }

    public class NotificationItem
    {
        public string color { get; set; }
        public List<int> events { get; set; }
        public List<int> types { get; set; }
        public List<int> roles { get; set; }
        public List<int> users { get; set; }
    }

    public class ChartProps
    {
        public List<AlertInfo> alerts { get; set; }
        public ChartPropInfo info { get; set; }
    }

    public class ChartPropInfo
    {
        public bool disable { get; set; }
        public string selectable { get; set; }
        public int form { get; set; }
        public bool exportApi { get; set; }
        public List<ExportData> exportApiParams{ get; set; }
    }

    public class ExportData
    {
        public string name { get; set; }
        public int type { get; set; }
        public List<ColumnInfo> columns { get; set; }

        public class ColumnInfo
        {
            public string formula { get; set; }
        }
    }
}
