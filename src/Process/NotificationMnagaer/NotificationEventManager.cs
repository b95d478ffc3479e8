/*
 * Stores notification subscriptions and sends messages when a matching event happens. Each
 * subscription row ties an object id and object type to roles, users, alert-type codes and
 * event-type codes. RegisterNotify writes one subscription and ClearEvents deletes them by object
 * id. The notify methods load the subscriptions whose event codes include the fired event and work
 * out who should receive it. They then pass an IGetMesssage to sendNotify, which builds one
 * MessageInfo and sends it in-app, by SMS and by email according to the subscription's alert
 * types, then logs the send. Each call opens its own DashboardAppDataEntities context, so no
 * database state is kept between calls.
 */
using BLL.Log;
using EDMs;
using MD.PersianDateTime;
using Microsoft.AnalysisServices.AdomdClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BLL.Process.NotificationMnagaer
{
    public class NotificationEventManager
    {
        /// <summary>
        /// Shared instance. The class has no instance fields, so callers using it share no state.
        /// </summary>
        public static NotificationEventManager Instance = new NotificationEventManager();

        /// <summary>
        /// Alert-type codes, stored in the AlertTypes rows and checked by sendNotify to pick the
        /// channels.
        /// </summary>
        public const int ALERT_TYPE_INAPP = 1;
        public const int ALERT_TYPE_SMS = 2;
        public const int ALERT_TYPE_EMAIL = 3;

        /// <summary>
        /// Event-type codes, stored in the EventsTypes rows, matched by the notify methods and
        /// mapped to titles by getTypeName.
        /// </summary>
        public const int TYPE_DASHBOARD_CHART_ADD = 0;
        public const int TYPE_DASHBOARD_CHART_REMOVE = 1;
        public const int TYPE_DASHBOARD_CHART_ADD_REMOVE = 2;
        public const int TYPE_DASHBOARD_ACTIVE = 3;
        public const int TYPE_DASHBOARD_INACTIVE = 4;
        public const int TYPE_LOGIN_OK = 5;
        public const int TYPE_LOGIN_FAILED = 6;
        public const int TYPE_ROLE_CHANGE = 7;
        public const int TYPE_USER_CHANGE = 8;
        public const int TYPE_USER_SHOW_LAST_LOGIN = 9;
        public const int TYPE_CHART_CHANGE_TYPE = 10;
        public const int TYPE_CHART_CHANGE_SETTINGS = 11;
        public const int TYPE_CHART_ACTIVE = 12;
        public const int TYPE_CHART_INACTIVE = 13;

        public enum ObjectType
        {
            Chart = 1,
            Dashboard = 2,
            System = 3
        }

        /// <summary>
        /// Builds one subscription and saves it in a single SaveChanges call. Role and user ids are
        /// resolved with Find in the same context, so the existing rows are linked rather than new
        /// ones created. A null nItem, or any null list inside it, just leaves that part empty.
        /// </summary>
        public void RegisterNotify(ObjectType oType, int ObjectId, NotificationItem nItem)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var item = new tbl_NotificationEvents();
                item.Date = DateTime.Now;
                item.ObjectId = ObjectId;
                item.ObjectType = (int)oType;
                item.color = nItem?.color;
                nItem?.roles?.ForEach(id => {
                    var role = db.security_Roles.Find(id);
                    item.security_Roles.Add(role);
                });
                nItem?.users?.ForEach(id => {
                    var user = db.security_Users.Find(id);
                    item.security_Users.Add(user);
                });
                nItem?.types?.ForEach(id => {
                    item.tbl_NotificationEvents_AlertTypes.Add(new tbl_NotificationEvents_AlertTypes() { AlertType = id });
                });
                nItem?.events?.ForEach(id => {
                    item.tbl_NotificationEvents_EventsTypes.Add(new tbl_NotificationEvents_EventsTypes() { EventType = id });
                });
                db.tbl_NotificationEvents.Add(item);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Matches on ObjectId only, not ObjectType. A chart and a dashboard that share an id
        /// therefore both lose their subscriptions.
        /// </summary>
        public void ClearEvents(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var list = db.tbl_NotificationEvents.Where(m => m.ObjectId == id).ToList();
                db.tbl_NotificationEvents.RemoveRange(list);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Init runs before the loop so the message knows the event type when sendNotify calls
        /// GetMessage. For each matching subscription, the recipients are the members of its roles
        /// plus its direct users. Distinct collapses a user reached both ways into one entry,
        /// because the context returns a single entity per row.
        /// </summary>
        public void notifyEvent(int id, int eventType, IGetMesssage detail, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var list = db.tbl_NotificationEvents.Where(m => m.ObjectId == id && m.tbl_NotificationEvents_EventsTypes.Any(r => r.EventType == eventType)).ToList();
                if(detail!=null)
                {
                    detail.Init(eventType);
                }
                if (list != null)
                {
                    list.ForEach(item =>
                    {
                        var users = item.security_Roles.SelectMany(m => m.security_Users).ToList();
                        users.AddRange(item.security_Users.ToList());
                        users = users.Distinct().ToList();
                        var types = item.tbl_NotificationEvents_AlertTypes.Select(m => m.AlertType).ToList();
                        sendNotify(detail, users, types, item.color, routeInfo);
                    });
                }
            }
        }

        /// <summary>
        /// Ignores the object id and checks every subscription for the event type. A subscription
        /// is used only if the message's user belongs to one of its roles or is one of its direct
        /// users, and then only that user is notified.
        /// </summary>
        public void notifyUserEvent(int eventType, GetUserMessage userMessage, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var list = db.tbl_NotificationEvents.Where(m => m.tbl_NotificationEvents_EventsTypes.Any(r => r.EventType == eventType)).ToList();
                if (userMessage != null)
                {
                    userMessage.Init(eventType);
                }

                if (list != null)
                {
                    list.ForEach(item =>
                    {
                        var isInRole = item.security_Roles.SelectMany(m=>m.security_Users).Any(m => m.Id == userMessage.User.Id);
                        var isInUser = item.security_Users.Any(m => m.Id== userMessage.User.Id );
                        if(!isInRole && !isInUser)
                        {
                            return;
                        }
                        var types = item.tbl_NotificationEvents_AlertTypes.Select(m => m.AlertType).ToList();
                        sendNotify(userMessage, new List<security_Users>() { userMessage.User }, types, item.color, routeInfo);
                    });
                }
            }
        }
        
        /// <summary>
        /// A subscription applies if it contains the changed role, or if any of its direct users
        /// holds that role. The recipients are those direct users plus every current member of the
        /// role. This list is not de-duplicated, but the SMS and email address lists are made
        /// distinct in sendNotify.
        /// </summary>
        public void notifyEventRoleChange(int eventType, GetRoleMessage message, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var list = db.tbl_NotificationEvents.Where(m => m.tbl_NotificationEvents_EventsTypes.Any(r => r.EventType == eventType)).ToList();
                if (list != null)
                {
                    list.ForEach(item =>
                    {
                        var isInRole = item.security_Roles.Any(m => m.Id == message.Role.Id);
                        var users = item.security_Users.Where(m => m.security_Roles.Any(r => r.Id == message.Role.Id)).ToList();
                        if (!isInRole && users.Count == 0)
                        {
                            return;
                        }
                        users.AddRange(message.Role.security_Users.ToList());
                        var types = item.tbl_NotificationEvents_AlertTypes.Select(m => m.AlertType).ToList();
                        sendNotify(message, users, types, item.color, routeInfo);
                    });
                }
            }
        }

        public class MessageInfo
        {
            public string title{ get; set; }
            public string content { get; set; }
        }

        /// <summary>
        /// The message is built once, with ALERT_TYPE_INAPP as the alert type, and reused for every
        /// channel. A null detail gives a MessageInfo with null title and content. The SMS text
        /// puts a newline between title and content only when the title is non-empty: title "T" and
        /// content "C" give "T\nC", while an empty title gives "C". Blank mobiles and emails are
        /// dropped and duplicates removed. The log entry is written even when no channel matched,
        /// and its "roles" field holds the recipients' usernames.
        /// </summary>
        public void sendNotify(IGetMesssage detail, List<security_Users> users, List<int> types, string color ,LogManager.RouteInfo routeInfo)
        {
            var message = detail?.GetMessage(ALERT_TYPE_INAPP) ?? new MessageInfo();
            if (types.Contains(ALERT_TYPE_INAPP))
            {
                Alert.NotificationManager.notify(users.Select(m => m.Id).ToList(),message.title,0,0,message.content,color);
            }
            if (types.Contains(ALERT_TYPE_SMS))
            {
                SmsUtils.SendSms(users.Select(m => m.Mobile).Where(m => !string.IsNullOrEmpty(m)).Distinct().ToList(), message.title +(string.IsNullOrEmpty(message.title)?"":"\n") + message.content, routeInfo, true);
            }
            if (types.Contains(ALERT_TYPE_EMAIL))
            {
                EmailUtils.Send(users.Select(m => m.Email).Where(m => !string.IsNullOrEmpty(m)).Distinct().ToList(), message.title, message.content,routeInfo, true, null, null);
            }
            LogManager.Instance.Log(routeInfo, "Notification", "Send", "Ok", message.title, JsonConvert.SerializeObject(new
            {
                title=message.title,
                content=message.content,
                types=types,
                roles= users.Select(m=>m.Username).ToList(),
                color=color
            }), null);

        }

        /// <summary>
        /// Uses separate ifs, at most one of which can match. Codes without a label, such as
        /// TYPE_USER_SHOW_LAST_LOGIN or any unknown value, return an empty string.
        /// </summary>
        public static string getTypeName(int eventType)
        {
            string content = "";
            if(eventType == TYPE_CHART_CHANGE_TYPE)
            {
                content = "تغییر نمودار";

            }
            if (eventType == TYPE_CHART_CHANGE_SETTINGS)
            {
                content = "تغییر تنظیمات نمودار";
            }
            if (eventType == TYPE_CHART_ACTIVE)
            {
                content = "فعال شدن نمودار";
            }
            if (eventType == TYPE_CHART_INACTIVE)
            {
                content = "غیر فعال شدن نمودار";
            }
            if (eventType == TYPE_DASHBOARD_ACTIVE)
            {
                content = "فعال شدن صفحه داشبورد";
            }
            if (eventType == TYPE_DASHBOARD_INACTIVE)
            {
                content = "غیر فعال شدن صفحه داشبورد";
            }
            if (eventType == TYPE_DASHBOARD_CHART_ADD)
            {
                content = "اضافه شدن نمودار به صفحه داشبورد";
            }
            if (eventType == TYPE_DASHBOARD_CHART_REMOVE)
            {
                content = "حذف نمودار از صفحه داشبورد";
            }
            if (eventType == TYPE_DASHBOARD_CHART_ADD_REMOVE)
            {
                content = "حذف یا اضافه نمودار از صفحه داشبورد";
            }
            if (eventType == TYPE_LOGIN_FAILED)
            {
                content = "ورود ناموفق";
            }
            if (eventType == TYPE_LOGIN_OK)
            {
                content = "ورود موفق";
            }
            if (eventType == TYPE_USER_CHANGE)
            {
                content = "تغییر کاربر";
            }
            if (eventType == TYPE_ROLE_CHANGE)
            {
                content = "تغییر نقش";
            }
            return content;
        }
        /// <summary>
        /// Contract between the notify methods and sendNotify. Init receives the fired event code
        /// before GetMessage is called. The alertType argument is ignored by every implementation
        /// shown here.
        /// </summary>
        public interface IGetMesssage
        {
            void Init(int eventType);
            MessageInfo GetMessage(int alertType);

        }
        /// <summary>
        /// Loads the dashboard name, and the chart name when chartId is positive, in the
        /// constructor using its own context. With chartId zero or less, nameChart stays null and
        /// idChart stays 0. IsAdd is not set by the constructor, so callers set it afterwards when
        /// it matters.
        /// </summary>
        public class GetDashboardMessage : IGetMesssage
        {
            public string nameDashboard{ get; set; }
            public int idDashboard { get; set; }
            public string nameChart{ get; set; }
            public int idChart { get; set; }
            public bool IsAdd { get; set; }

            public GetDashboardMessage(int id, int chartId)
            {
                using (var db = new DashboardAppDataEntities())
                {
                    var m = db.tbl_Menus.Find(id);
                    nameDashboard = m.Name;
                    idDashboard = id;
                    if (chartId > 0)
                    {
                        idChart = chartId;
                        nameChart = db.tbl_Charts.Find(chartId).Name;
                    }
                }
            }

            public int EventType { get; set; }

            public void Init(int eventType)
            {
                EventType = eventType;
            }

            /// <summary>
            /// For TYPE_DASHBOARD_CHART_ADD_REMOVE, IsAdd chooses between the add text and the
            /// remove text. The plain add and remove codes ignore IsAdd. Any event not handled
            /// below gives empty content, with the title still taken from getTypeName.
            /// </summary>
            public MessageInfo GetMessage(int alertType)
            {
                string content = "";

                if (EventType == TYPE_DASHBOARD_CHART_ADD || (EventType == TYPE_DASHBOARD_CHART_ADD_REMOVE && IsAdd))
                {
                    content = string.Format("اضافه شدن نمودار {0} به صفحه {1}", nameChart, nameDashboard);
                }
                if (EventType == TYPE_DASHBOARD_CHART_REMOVE || (EventType == TYPE_DASHBOARD_CHART_ADD_REMOVE && !IsAdd))
                {
                    content = string.Format("حذف شدن نمودار {0} از صفحه {1}", nameChart, nameDashboard);
                }
                if (EventType == TYPE_DASHBOARD_ACTIVE)
                {
                    content = string.Format("صفحه {0} فعال شد",nameDashboard);
                }
                if (EventType == TYPE_DASHBOARD_INACTIVE)
                {
                    content = string.Format("صفحه {0} غیر فعال شد", nameDashboard);
                }
                return new MessageInfo() { title = getTypeName(EventType), content = content };
            }
        }
        /// <summary>
        /// Carries the user that notifyUserEvent checks membership for and sends to. The content is
        /// always empty, so only the title from the event type is sent.
        /// </summary>
        public class GetUserMessage : IGetMesssage
        {

            public security_Users User { get; }

            public GetUserMessage(security_Users user)
            {
                User = user;
            }

            public int EventType { get; set; }

            public void Init(int eventType)
            {
                EventType = eventType;
            }

            public MessageInfo GetMessage(int alertType)
            {
                string content = "";
               
                return new MessageInfo() { title = getTypeName(EventType), content = content };
            }
        }
        /// <summary>
        /// Init deliberately stores nothing, because both the title and the content are fixed and
        /// only the role name is filled in. The role's security_Users are also read by
        /// notifyEventRoleChange to add recipients.
        /// </summary>
        public class GetRoleMessage : IGetMesssage
        {
            public security_Roles Role { get; }

            public GetRoleMessage(security_Roles role)
            {
                Role = role;
            }

            public void Init(int eventType)
            {
            }

            public MessageInfo GetMessage(int alertType)
            {
                return new MessageInfo() { title = "تغییر نقش", content = string.Format("نقش {0} تغییر کرده است", Role.RoleName) };
            }
        }
        /// <summary>
        /// Produces content for the four chart event codes and empty content for any other code.
        /// Chart must be non-null when GetMessage is called for one of those four codes.
        /// </summary>
        public class GetChartMessage : IGetMesssage
        {

            public GetChartMessage(tbl_Charts chart)
            {
                Chart = chart;
            }

            public tbl_Charts Chart { get; }

            public int EventType { get; set; }

            public void Init(int eventType)
            {
                EventType = eventType;
            }

            public MessageInfo GetMessage(int alertType)
            {
                string content = "";
                if (EventType == TYPE_CHART_ACTIVE)
                {
                    content = string.Format("نمودار {0} فعال شد", Chart.Name);
                }
                if (EventType == TYPE_CHART_INACTIVE)
                {
                    content = string.Format("نمودار {0} غیر فعال شد", Chart.Name);
                }
                if (EventType == TYPE_CHART_CHANGE_SETTINGS)
                {
                    content = string.Format("تنظیمات نمودار {0} تغییر کرد", Chart.Name);
                }
                if (EventType == TYPE_CHART_CHANGE_TYPE)
                {
                    content = string.Format("نوع نمودار {0} تغییر کرد", Chart.Name);
                }
                return new MessageInfo() { title = getTypeName(EventType), content = content };
            }
        }
    }
}
