/*
 * Records audit entries in the tbl_Logs table through one lazily created shared instance. The
 * Controller and ApiController overloads first turn the request into a RouteInfo. The synchronous
 * overloads run LogAsync on the thread pool and block on it. LogAsync drops entries the settings
 * model filters out and masks password values in the detail text; addToDatabase then stamps date,
 * time and an integrity signature and saves. Before each non-silent save,
 * checkDatabaseLimitationV2 compares the row count with the configured maximum and may alert role
 * members or delete rows, and it writes its own entries silently so they skip that check.
 */
using EDMs;
using BLL.Process;
using BLL.Process.Alert;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BLL.Security;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Data.Entity;
using System.Net.Http;
using System.Collections.Specialized;
using System.Web.Http;
using System.Web.Mvc;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using BLL.ApplicationLicense;

namespace BLL.Log
{
    public class LogManager
    {
        /// <summary>
        /// Values written to the Operation column; needLog compares Check against incoming
        /// operations.
        /// </summary>
        public class Operation
        {
            public const string UpdateInfo = "UpdateInfo";
            public const string UpdateSettings = "UpdateSettings";
            public const string ChangePassword = "ChangePassword";
            public const string DuplicateMenu = "DuplicateMenu";
            public const string SaveEmail = "SaveEmail";
            public const string TestEmail = "TestEmail";
            public const string UserList = "UserList";
            public const string RemoveOldSession = "RemoveOldSession";
            public const string sendTwoFactoreCode = "sendTwoFactoreCode";
            public const string sendActivationSms = "sendActivationSms";
            public const string ChangeMobile = "ChangeMobile";
            public const string Signup = "Signup";
            public const string ResetPassword = "ResetPassword";
            public const string Send = "Send";
            public const string AcceptInvalidCertificate = "AcceptInvalidCertificate";
            public const string CheckCertificate = "CheckCertificate";
            public const string VerifyCode = "VerifyCode";
            public const string RemoveOldestRecord = "RemoveOldestRecord";

            public const string Check = "Check";
            public const string Save = "Save";
            public const string Create = "Create";
            public const string DeObfuscate = "DeObfuscate";
            public const string Obfuscate = "Obfuscate";
            public const string Edit = "Edit";
            public const string Delete = "Delete";
            public const string GetData = "GetData";

            public const string Login = "Login";
            public const string LoginByLink = "LoginByLink";

            public const string Logoff = "Logoff";
            public const string Refresh = "Refresh";

            public const string View = "View";
            public const string New = "New";

            public const string Copy = "Copy";

            public const string Export = "Export";
            public const string VerifyPassword = "VerifyPassword";
            public const string LimitNotification = "LimitNotification";
            public const string Kick = "Kick";
            public const string GetList = "GetList";
            public const string CanLogin = "CanLogin";
            public const string MeasureExecTime = "MeasureExecTime";
        }

        /// <summary>
        /// Values written to the ResultCode column; needLog and the delete queries rank or filter
        /// rows by Begin, End, Ok and Failed as literal strings.
        /// </summary>
        public class ResultCode
        {
            public const string Begin = "Begin";
            public const string End = "End";

            public const string Failed = "Failed";
            public const string AccessDenied = "AccessDenied";

            public const string Ok = "Ok";
            public const string Info = "Info";

            public const string ReachFailedThreshold = "ReachFailedThreshold";

        }
        /// <summary>
        /// Values written to the EntityType column; needLog matches Permission and DataIntegrity
        /// from here, and the limit paths write their own entries under the literal "Logs".
        /// </summary>
        public class EntityType
        {
            public const string MenuCategories = "MenuCategories";
            public const string Notification = "Notification";
            public const string SMS = "SMS";
            public const string ShareUrl = "ShareUrl";
            public const string SmsUtils = "SmsUtils";

            public const string Permission = "Permission";


            public const string Captcha = "Captcha";

            public const string Licence = "Licence";
            public const string RefreshManager = "RefreshManager";
            public const string ActiveDirectory = "ActiveDirectory";
            public const string Email = "Email";
            public const string Settings = "Settings";

            public const string DataIntegrity = "DataIntegrity";
            public const string Obfuscator = "Obfuscator";
            public const string OnlineUsers = "OnlineUsers";
            public const string Users = "Users";
            public const string Roles = "Roles";
            public const string Menu = "Menu";
            public const string MainMenu = "MainMenu";
            public const string Charts = "Charts";

            public const string Datasources = "Datasources";
            public const string Forms = "Forms";

            public const string Account = "Account";
            public const string Maps = "Maps";
            public const string Excel = "Excel";
            public const string Comment = "Comment";
            public const string Filter = "Filter";
            public const string Logs = "Logs";

            public const string CustomChart = "CustomChart";


            public const string Dashboards = "Dashboards";

        }

        /// <summary>
        /// Target of the catalog query in getLogTableLimit, filled by matching the rows and size
        /// column aliases; size is in megabytes with two decimals.
        /// </summary>
        public class Data
        {
            public Int64 rows { get; set; }

            public Decimal size { get; set; }

        }
        /// <summary>
        /// Request facts copied into each log row; GetRouteInfo fills all fields, while the plain
        /// username/agent/ip Log overload sets only three of them.
        /// </summary>
        public class RouteInfo
        {
            public String username { get; set; }
            public String agent { get; set; }
            public String ip { get; set; }
            public String method { get; set; }
            public String query { get; set; }
            public Int32 port { get; set; }

            public String path { get; set; }

            /// <summary>
            /// SHA-256 over username, agent and ip joined with no separator, returned as Base64;
            /// port, path, method and query are not part of it, so two requests from the same user,
            /// agent and address hash the same.
            /// </summary>
            public String GetHash()
            {
                using (var hash = new SHA256CryptoServiceProvider())
                {

                    return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(this.username + this.agent + this.ip)));
                }
            }

            /// <summary>
            /// Method and query are left out of this text, though both go into the Url column of a
            /// log row.
            /// </summary>
            public override string ToString()
            {
                return string.Format("Username = {0}, agent = {1}, IP = {2}, Port = {3}, Path = {4} ", username, agent, ip, port, path);
            }
        }

        /// <summary>
        /// Marked volatile so the double-checked lock in Instance publishes a fully constructed
        /// object to other threads.
        /// </summary>
        private static volatile LogManager instance;

        private static object syncRoot = new Object();
        /// <summary>
        /// UTF-8 bytes of the required appSettings "password" value, read once in the constructor.
        /// </summary>
        private byte[] pass;
        /// <summary>
        /// Decoded log settings; it stays null until refreshSettings runs, and needLog returns
        /// false while it is null.
        /// </summary>
        private Log.Model model;


        public static LogManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new LogManager();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Shared throttle for alert sending, used by both checkDatabaseLimitation and
        /// sendNotification; refreshSettings resets it to MinValue so the next over-limit check
        /// alerts at once.
        /// </summary>
        DateTime lastSendNotificationTime = DateTime.MinValue;

        /// <summary>
        /// Lock object that serializes deleteRecords across threads.
        /// </summary>
        object sync = new object();
        /// <summary>
        /// Construction fails with an exception if the "password" app setting is missing or empty.
        /// It then blocks until UpdateDatabase.Update finishes, and only after that loads the
        /// settings model, so settings are read after the database update.
        /// </summary>
        LogManager()
        {
            string p = ConfigurationManager.AppSettings["password"];
            if (string.IsNullOrEmpty(p))
                throw new Exception(@"وب کانفیگ در قسمت appString باید شامل کلید password  باشد.  <add key=""password"" value=""YOUR_PASSWORD_HERE"" />");
            this.pass = Encoding.UTF8.GetBytes(p);
            // Running the async update on the thread pool and calling Wait blocks the caller; a
            // failure surfaces from Wait as an AggregateException.
            Task.Run(async () =>
            {
                await UpdateDatabase.Update();
            }).Wait();
            this.refreshSettings();

        }

        public async Task LogAsync(Controller context, String entityType, String operation, String resultCode, String subjectName = null, String Detail = null, DashboardAppDataEntities db = null)
        {
            var rInfo = GetRouteInfo(context);
            await LogAsync(rInfo, entityType, operation, resultCode, subjectName, Detail, db);
        }
        public void Log(Controller context, String entityType, String operation, String resultCode, String subjectName = null, String Detail = null, DashboardAppDataEntities db = null)
        {
            var rInfo = GetRouteInfo(context);
            this.Log(rInfo, entityType, operation, resultCode, subjectName, Detail, db);
        }

        /// <summary>
        /// Named Log but returns a Task, unlike the Controller overload of the same name, so
        /// callers must await it for the row to be written.
        /// </summary>
        public async Task Log(ApiController context, String entityType, String operation, String resultCode, String subjectName = null, String Detail = null, DashboardAppDataEntities db = null)
        {
            var rInfo = GetRouteInfo(context);
            await LogAsync(rInfo, entityType, operation, resultCode, subjectName, Detail, db);
        }

        /// <summary>
        /// Builds a RouteInfo with method, path and query left null, so the Url column becomes just
        /// the two separating spaces.
        /// </summary>
        public void Log(string username, string agent, string ip, String entityType, String operation, String resultCode
            , String subjectName = null, String Detail = null, DashboardAppDataEntities db = null)
        {
            Task.Run(() => LogAsync(new RouteInfo() { username = username, agent = agent, ip = ip }, entityType, operation, resultCode, subjectName, Detail, db)).Wait();
        }

        /// <summary>
        /// A null rInfo means nothing is logged; otherwise it blocks until the row is saved or the
        /// save throws.
        /// </summary>
        public void Log(RouteInfo rInfo, String entityType, String operation, String resultCode
            , String subjectName, String Detail = null, DashboardAppDataEntities db = null)
        {
            if (rInfo == null)
                return;

            Task.Run(() => LogAsync(rInfo, entityType, operation, resultCode, subjectName, Detail, db)).Wait();
        }
        /// <summary>
        /// Serializes any Detail object to JSON before masking; a null object becomes the text
        /// "null".
        /// </summary>
        public void Log(RouteInfo rInfo, String entityType, String operation, String resultCode
            , String subjectName, object Detail = null, DashboardAppDataEntities db = null)
        {
            if (rInfo == null)
                return;

            Task.Run(() => LogAsync(rInfo, entityType, operation, resultCode, subjectName, JsonConvert.SerializeObject(Detail), db)).Wait();
        }

        /// <summary>
        /// rInfo must not be null, since its fields are read directly when the row is built.
        /// </summary>
        public async Task LogAsync(RouteInfo rInfo, String entityType, String operation, String resultCode
            , String subjectName, String Detail, DashboardAppDataEntities db = null)
        {
            if (!this.needLog(entityType, operation, resultCode))
                return;

            // Url joins method, path and query with spaces, e.g. "GET", "/api/x", "?a=1" gives
            // "GET /api/x ?a=1".
            var log = new tbl_Logs()
            {
                Username = rInfo.username,
                ClientAgent = rInfo.agent,
                ClientIp = rInfo.ip,
                Url = rInfo.method + " " + rInfo.path + " " + rInfo.query,
                EntityType = entityType,
                Operation = operation,
                ResultCode = resultCode,
                Subject = subjectName
            };
            // Masks JSON properties with these exact, case-sensitive names when the colon is
            // followed directly by the quoted value, e.g. {"OldPassword":"abc"} becomes
            // {"OldPassword":"***"}.
            var text = Regex.Replace(Detail ?? "", @"(""(passwordNew|passwordRepeat|passwordOld|Password|PasswordRepeat|OldPassword)""):""[^""]*""", @"$1:""***""");
            // Masks form-style text: "user=a&Password=xyz&k=1" becomes "user=a&Password=***",
            // because the greedy .* takes everything after "Password=" to the end of that line.
            text = Regex.Replace(text ?? "", @"Password=.*&?", @"Password=***");
            text = Regex.Replace(text ?? "", @"""pass"":""[^""]*""", @"""pass"":""***""");
            log.Detail = text;
            // Passes silent = false so the row-count limit check runs before this entry is stored.
            await this.addToDatabase(log, rInfo, false, db: db);
        }

        /// <summary>
        /// Uses the caller's context when one is given, otherwise a new one. The silent flag is set
        /// by the limit, delete and notification paths when they write their own entries; passing
        /// false from them would run the limit check again from inside itself.
        /// </summary>
        async Task addToDatabase(tbl_Logs log, RouteInfo r, bool silent = false, DashboardAppDataEntities db = null)
        {
            var _db = db;
            if (_db == null)
                _db = new DashboardAppDataEntities();
            if (silent == false)
            {
                this.checkDatabaseLimitationV2(r);
            }
            log.Date = DateTime.Now.Date;
            log.Time = DateTime.Now.TimeOfDay;
            // The signature is computed after Date is set and before Subject is trimmed; Subject,
            // Time and Url are not in the signed text, so the trim does not change it.
            log.Sign = this.CalcSign(log);
            // A Subject longer than 400 characters is cut to its first 399.
            if (log?.Subject?.Length > 400)
                log.Subject = log.Subject.Substring(0, 399);
            _db.tbl_Logs.Add(log);
            try
            {
                await _db.SaveChangesAsync();

            }
            catch (Exception excep)
            {
                // On a failed save the row's fields and the exception go to Debugger.
                string details = log.ClientAgent + " " + log.ClientIp + " " + log.Date.ToString() + " " + log.Detail + " " + log.EntityType + " " + log.Operation + " " + log.ResultCode + " " + log.Username;
                Debugger.LogString(details);
                Debugger.LogException(excep);
                // The failure is rethrown only when the first tbl_Version row reports version 87
                // or higher; otherwise it is swallowed and the caller carries on as if the row
                // were saved.
                if (_db.tbl_Version.FirstOrDefault()?.version >= 87)
                {
                    throw excep;
                }
            }
        }

        /// <summary>
        /// Signs agent, ip, date text, detail, entity, operation, result and username joined in
        /// that order; CheckSign must build the same string in the same order or every stored row
        /// fails verification.
        /// </summary>
        byte[] CalcSign(tbl_Logs log)
        {
            var text = log.ClientAgent + log.ClientIp + log.Date.ToString() + log.Detail + log.EntityType + log.Operation + log.ResultCode + log.Username;
            return BLL.Security.Integrity.Instance.CalcSign(text);
        }

        /// <summary>
        /// Rebuilds the string that CalcSign signed and lets Integrity compare it with the stored
        /// Sign. Any change to one of those fields after saving makes the check fail.
        /// </summary>
        public bool CheckSign(tbl_Logs log)
        {
            var text = log.ClientAgent + log.ClientIp + log.Date.ToString() + log.Detail + log.EntityType + log.Operation + log.ResultCode + log.Username;

            return BLL.Security.Integrity.Instance.CheckSign(text, log.Sign, EntityType.Logs, null);
        }

        /// <summary>
        /// Returns false unless the client license exists and its Log flag is true and a settings
        /// model is loaded. After that, each switch set to false drops one category, and anything
        /// not matched is logged.
        /// </summary>
        bool needLog(String entityType, String operation, String resultCode)
        {

            if (ClientLicenseManager.GetInstance(false)?.License?.Log != true)
                return false;
            if (model == null)
                return false;
            // "Chartdata" is compared case-insensitively as a literal that is not among the
            // EntityType constants.
            if (model.showChart == false && entityType.Equals("Chartdata", StringComparison.InvariantCultureIgnoreCase))
                return false;
            if (model.showDashboard == false && entityType.Equals("Dashboards", StringComparison.InvariantCultureIgnoreCase))
                return false;
            if (model.login == false && entityType.Equals("Users", StringComparison.InvariantCultureIgnoreCase))
                return false;
            // Successful entries for this entity are dropped only when the matching switch is off;
            // Failed results are still logged.
            if (model.encryptionTrueLog == false && entityType == EntityType.Obfuscator && resultCode == ResultCode.Ok)
                return false;
            // With this switch off, Begin and End entries are dropped for every entity type.
            if (model.beginEndAllActionsLog == false)
            {
                if (resultCode == ResultCode.End || resultCode == ResultCode.Begin)
                    return false;
            }
            // Only successful permission checks are dropped; failed or denied checks are still
            // logged.
            if (model.permissionTrueLog == false && entityType == EntityType.Permission && operation == Operation.Check && resultCode == ResultCode.Ok)
                return false;
            if (model.integrityTrueLog == false && entityType == EntityType.DataIntegrity && operation == Operation.Check && resultCode == ResultCode.Ok)
                return false;
            return true;

        }

        /// <summary>
        /// Resets the alert throttle and reloads the model from the first tbl_Settings row. If
        /// there is no row, it creates and saves one with Language 0 and Brand taken from the
        /// "title" app setting.
        /// </summary>
        public void refreshSettings()
        {
            lastSendNotificationTime = DateTime.MinValue;
            using (var db = new DashboardAppDataEntities())
            {
                var s = db.tbl_Settings.FirstOrDefault();
                if (s == null)
                {
                    s = new tbl_Settings
                    {
                        Language = 0,
                        Brand = ConfigurationManager.AppSettings["title"],
                    };
                    db.tbl_Settings.Add(s);
                    db.SaveChanges();
                }
                if (s.Language == null)
                    s.Language = 0;
                if (s.Brand == null)
                    s.Brand = ConfigurationManager.AppSettings["title"];
                // Replaces the model that needLog and the limit checks read from then on.
                this.model = BLL.Log.Log.Model.Decode(s.Log);

            }
        }

        /// <summary>
        /// Every access is null-conditional, so a null context yields a RouteInfo with null text
        /// fields and port 0.
        /// </summary>
        public static RouteInfo GetRouteInfo(Controller context)
        {
            var ip = getIp(context?.Request?.ServerVariables);
            var port = context?.Request?.Url?.Port ?? 0;
            return new RouteInfo()
            {
                path = context?.Request?.Url?.AbsolutePath,
                username = context?.User?.Identity?.Name,
                agent = context?.Request?.UserAgent,
                ip = ip,
                port = port,
                method = context?.Request?.HttpMethod,
                query = context?.Request?.QueryString?.ToString(),
            };
        }

        public static String getIp(System.Collections.Specialized.NameValueCollection ServerVariables)
        {
            if (ServerVariables == null)
                return null;
            return (new List<String>
            {
                ServerVariables?["REMOTE_ADDR"],
                ServerVariables?["HTTP_X_COMING_FROM"],
                ServerVariables?["HTTP_X_FORWARDED_FOR"],
                ServerVariables?["HTTP_X_FORWARDED"],
                ServerVariables?["HTTP_X_REAL_IP"],
                ServerVariables?["HTTP_VIA"],
                ServerVariables?["HTTP_COMING_FROM"],
                ServerVariables?["HTTP_FORWARDED_FOR"],
                ServerVariables?["HTTP_FORWARDED"],
                ServerVariables?["HTTP_FROM"],
                ServerVariables?["HTTP_PROXY_CONNECTION"],
                ServerVariables?["CLIENT_IP"],
                ServerVariables?["FORWARDED"]
            }.FirstOrDefault(m => !String.IsNullOrEmpty(m)));
        }
        /// <summary>
        /// Reads the client address from the HttpContextWrapper stored under "MS_HttpContext" in
        /// the request properties.
        /// </summary>
        public static RouteInfo GetRouteInfo(ApiController context)
        {
            var userName = context?.User?.Identity?.Name;
            var agent = context?.Request?.Headers?.UserAgent?.ToString();
            var port = context?.Request?.RequestUri.Port ?? 0;
            var ip = getIp(((System.Web.HttpContextWrapper)context?.Request?.Properties?["MS_HttpContext"])?.Request?.ServerVariables);
            return new RouteInfo()
            {
                path = context?.Request?.RequestUri?.AbsolutePath,
                username = userName,
                agent = agent,
                ip = ip,
                port = port,
                method = context?.Request?.Method == HttpMethod.Get ? "GET" : context?.Request?.Method == HttpMethod.Post ? "POST" : context?.Request?.Method == HttpMethod.Put ? "PUT" : "DeLETE",
                query = context?.Request?.RequestUri?.Query
            };
        }

        /// <summary>
        /// Runs at most once per 15 minutes, timed by lastSendNotificationTime. It reads the row
        /// count and size from the catalog; if either reaches its maximum, it logs a
        /// LimitNotification, emails admin addresses in the background, then deletes in batches of
        /// 100.
        /// </summary>
        public void checkDatabaseLimitation(RouteInfo routeInfo)
        {
            if ((DateTime.Now - this.lastSendNotificationTime).TotalMinutes > 15)
            {
                this.lastSendNotificationTime = DateTime.Now;
                using (var db = new DashboardAppDataEntities())
                {
                    var limit = getLogTableLimit(db);
                    if (this.model.maxRecordNumber <= limit.rows || this.model.maxTableSize <= limit.size)
                    {
                        var users = BLL.Security.Users.GetAdminUserEmails();
                        var log = new tbl_Logs()
                        {
                            ClientAgent = routeInfo.agent,
                            ClientIp = routeInfo.ip,
                            Username = routeInfo.username,
                            EntityType = "Logs",
                            Operation = "LimitNotification",
                            ResultCode = "Ok",
                            Subject = string.Join(", ", users)
                        };
                        // Saved silently so writing this entry does not trigger the limit check
                        // again.
                        Task.Run(() => addToDatabase(log, routeInfo, true)).Wait();
                        try
                        {
                            if (users.Count > 0)
                            {
                                Task.Factory.StartNew(() =>
                                {
                                    BLL.Process.EmailUtils.Send(users, "تجاوز از محدوده از پیش تعریف شده برای لاگ‌ها",
                                                    $@"
                                                    <b>تجاوز از محدوده از پیش تعریف شده برای لاگ‌ها</b>
                                                    <ul>
                                                          <li>تعداد مجاز ردیف‌های جدول لاگ {this.model.maxRecordNumber}</li>
                                                          <li>تعدادردیف‌های جدول لاگ {limit.rows}</li>
                                                          <li>حجم مجاز جدول لاگ {this.model.maxTableSize}MB</li>
                                                          <li>حجم فعلی {limit.size}MB<li>
                                                    </ul>", routeInfo);
                                });
                            }
                        }
                        catch (Exception)
                        {
                            // ignored
                        }

                        // Repeats until the catalog row count is at most maxRecordNumber minus
                        // 100; with a maximum of 1000 the loop runs while rows exceed 900.
                        while (limit.rows > this.model.maxRecordNumber - 100)
                        {
                            // Deletes up to 100 rows ranked Begin first, then End, Ok, Failed and
                            // all other results; rows with the same result are taken by Date and
                            // time descending.
                            db.Database.ExecuteSqlCommand(@"WITH CTE
                                                            AS (SELECT TOP (100) *
                                                                FROM [dbo].[tbl_Logs]
                                                                ORDER BY CASE resultcode
                                                                            WHEN 'Begin' THEN 0
                                                                            WHEN 'End' THEN 1
                                                                            WHEN 'Ok' THEN 2
                                                                            WHEN 'Failed' THEN 3
                                                                            ELSE 4
                                                                        END, 
                                                                        Date DESC, 
                                                                        time DESC)
                                                            DELETE FROM CTE;");
                            // Re-reads the catalog figures so the loop condition sees the effect
                            // of this batch.
                            limit = this.getLogTableLimit(db);
                            log = new tbl_Logs()
                            {
                                ClientAgent = routeInfo.agent,
                                ClientIp = routeInfo.ip,
                                Username = routeInfo.username,
                                EntityType = "Logs",
                                Operation = "RemoveOldestRecord",
                                ResultCode = "Ok",
                                Subject = "حذف ۱۰۰ رکورد با کمترین اهمیت"
                            };
                            Task.Run(() => this.addToDatabase(log, routeInfo, silent: true)).Wait();
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Skips the check and returns true when the license's SecurityCert flag is false.
        /// Otherwise it counts rows exactly on every non-silent write and, if over the maximum,
        /// alerts and applies the configured action. It returns false only for action 1.
        /// </summary>
        public Boolean checkDatabaseLimitationV2(RouteInfo routeInfo)
        {
            if (ClientLicenseManager.GetInstance(false).License.SecurityCert == false)
                return true;
            using (var db = new DashboardAppDataEntities())
            {
                var recordNumber = db.tbl_Logs.Count();
                // Equal counts are within the limit: with a maximum of 5000, 5000 rows returns
                // true and 5001 goes on to the over-limit handling.
                if (this.model.maxRecordNumber >= recordNumber)
                {
                    return true;
                }
                else
                {
                    // Alerts are attempted only when at least one alert action is configured;
                    // sendNotification then applies its own role and time checks.
                    if ((this.model.alertAction?.Count ?? 0) > 0)
                    {

                        this.sendNotification(db, routeInfo, recordNumber);
                    }

                    // Action 1 reports over-limit and deletes nothing. Action 2 deletes only
                    // Begin/End rows, action 3 deletes the oldest rows, and any other value
                    // returns true with nothing done.
                    if (this.model.action == 1)
                    {
                        return false;
                    }
                    else if (this.model.action == 2)
                    {
                        this.deleteRecords(db, true, recordNumber, routeInfo);
                        return true;
                    }
                    else if (this.model.action == 3)
                    {
                        this.deleteRecords(db, false, recordNumber, routeInfo);
                        return true;
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// The limit argument is replaced by a fresh count taken inside the lock, because another
        /// thread may have deleted rows between the caller's count and this point.
        /// </summary>
        private void deleteRecords(DashboardAppDataEntities db, Boolean ignoreLowLevel, int limit, RouteInfo routeInfo)
        {

            lock (this.sync)
            {
                limit = db.tbl_Logs.Count();
                // Deletes down to 10 below the maximum, e.g. count 5003 and maximum 5000 give 13
                // rows and leave 4990. A single call removes at most 100000 rows.
                var difference = limit - this.model.maxRecordNumber + 10;
                if (difference > 100000)
                    difference = 100000;
                // Targets only Begin and End rows, lowest id first. If fewer such rows exist than
                // the difference, fewer are deleted and the table can stay above the maximum.
                var command = $@"WITH CTE AS 
                        (SELECT TOP ({difference.ToString()}) * FROM [dbo].[tbl_Logs]
                        WHERE resultcode = 'Begin' or resultcode = 'end' ORDER BY id)
                        DELETE FROM CTE;";
                var details = "حذف " + difference.ToString() + " رکورد با کمترین اهمیت";
                if (!ignoreLowLevel)
                {
                    // Targets every row by ascending id, so the earliest inserted rows go first
                    // whatever their result.
                    command = $@"WITH CTE AS 
                        (SELECT TOP ({difference.ToString()}) * FROM [dbo].[tbl_Logs] ORDER BY id) 
                        DELETE FROM CTE;";
                    details = "حذف " + difference.ToString() + " رکورد قدیمی";
                }
                // Only the integer difference is inserted into the SQL text.
                db.Database.ExecuteSqlCommand(command);
                var log = new tbl_Logs()
                {
                    ClientAgent = routeInfo.agent,
                    ClientIp = routeInfo.ip,
                    Username = routeInfo.username,
                    EntityType = "Logs",
                    Operation = "RemoveOldestRecord",
                    ResultCode = "Ok",
                    Subject = details
                };
                Task.Run(() => this.addToDatabase(log, routeInfo, silent: true)).Wait();

            }

        }
        /// <summary>
        /// Needs at least one configured role and more than alertPeriod minutes since the last
        /// alert; e.g. with alertPeriod 60 and the last alert 30 minutes ago, nothing is sent.
        /// Recipients are the distinct users of those roles. Alert action 1 sends SMS and 2 sends
        /// email, and both go out when both are set.
        /// </summary>
        private void sendNotification(DashboardAppDataEntities db, RouteInfo routeInfo, int limit)
        {
            if ((this.model?.roles?.Count ?? 0) <= 0)
                return;
            if ((DateTime.Now - this.lastSendNotificationTime).TotalMinutes > this.model.alertPeriod)
            {
                this.lastSendNotificationTime = DateTime.Now;
                var users = db.security_Roles.Where(m => this.model.roles.Contains(m.Id)).SelectMany(m => m.security_Users).Distinct().ToList();
                if (this.model.alertAction.Contains(1))
                    this.sendNotificationImpl(1, routeInfo, users, limit);
                if (this.model.alertAction.Contains(2))
                    this.sendNotificationImpl(2, routeInfo, users, limit);
            }
        }
        /// <summary>
        /// Logs the attempt first, tagged TYPE=SMS or TYPE=EMAIL. It then starts the send in the
        /// background, with an in-app notification to every listed user alongside it. Subject joins
        /// the users' ToString text.
        /// </summary>
        private void sendNotificationImpl(int type, RouteInfo routeInfo, List<security_Users> users, int limit)
        {
            var title = "تجاوز از محدوده از پیش تعریف شده برای لاگ‌ها";
            var bodyHtml = $@"
                                                    <b>تجاوز از محدوده از پیش تعریف شده برای لاگ‌ها</b>
                                                    <ul>
                                                          <li>تعداد مجاز ردیف‌های جدول لاگ {this.model.maxRecordNumber}</li>
                                                          <li>تعدادردیف‌های جدول لاگ {limit}</li>
                                                    </ul>";

            var body = $@"تعداد مجاز ردیف‌های جدول لاگ {this.model.maxRecordNumber} 
تعدادردیف‌های جدول لاگ {limit}";
            var log = new tbl_Logs()
            {
                ClientAgent = routeInfo.agent,
                ClientIp = routeInfo.ip,
                Username = routeInfo.username,
                EntityType = "Logs",
                Operation = "LimitNotification",
                ResultCode = "Ok",
                Subject = string.Join(", ", users),
                Detail = type == 1 ? "TYPE=SMS" : "TYPE=EMAIL"
            };
            Task.Run(() => this.addToDatabase(log, routeInfo, silent: true)).Wait();
            try
            {
                if (type == 2)
                {
                    // The email branch runs only when some user has an email address; the in-app
                    // notification inside it still goes to every listed user, including those
                    // without one.
                    var emails = users.Select(m => m.Email).Where(m => !string.IsNullOrEmpty(m)).Distinct().ToList();
                    if (emails.Count > 0)
                        Task.Factory.StartNew(() => {

                            NotificationManager.notify(users.Select(m => m.Id).ToList(), title, 0, 0, body, null);
                            EmailUtils.Send(emails, title, bodyHtml, routeInfo);
                        }
                        );
                }
                if (type == 1)
                {
                    // Same pattern for SMS: it needs at least one non-empty mobile number, and the
                    // in-app notification is sent to all listed users.
                    var mobiles = users.Select(m => m.Mobile).Where(m => !string.IsNullOrEmpty(m)).Distinct().ToList();
                    if (mobiles.Count > 0)
                        Task.Factory.StartNew(() => {

                            NotificationManager.notify(users.Select(m => m.Id).ToList(), title, 0, 0, body, null);
                            SmsUtils.SendSms(mobiles, body, routeInfo, true);
                        }
                        );
                }


            }
            catch (Exception excep)
            {
                log = new tbl_Logs()
                {
                    ClientAgent = routeInfo.agent,
                    ClientIp = routeInfo.ip,
                    Username = routeInfo.username,
                    EntityType = "Logs",
                    Operation = "LimitNotification",
                    ResultCode = "Failed",
                    Subject = string.Join(", ", users),
                    Detail = JsonConvert.SerializeObject(new { title = type == 1 ? "TYPE=SMS" : "TYPE=EMAIL", message = excep.Message, stack = excep.StackTrace })
                };
                Task.Run(() => this.addToDatabase(log, routeInfo, silent: true)).Wait();
            }
        }
        /// <summary>
        /// Reads tbl_logs row count and allocated size from the SQL Server catalog views. Size is
        /// total pages times 8 KB divided by 1024, e.g. 2560 pages gives 20.00 MB. Returns null
        /// when no row matches.
        /// </summary>
        private Data getLogTableLimit(DashboardAppDataEntities db)
        {
            return db.Database.SqlQuery<Data>(@"
                                SELECT 
                                    p.rows AS rows,
                                    CAST(ROUND(((SUM(a.total_pages) * 8) / 1024.00), 2) AS NUMERIC(36, 2)) AS size
                                FROM 
                                    sys.tables t
                                INNER JOIN      
                                    sys.indexes i ON t.OBJECT_ID = i.object_id
                                INNER JOIN 
                                    sys.partitions p ON i.object_id = p.OBJECT_ID AND i.index_id = p.index_id
                                INNER JOIN 
                                    sys.allocation_units a ON p.partition_id = a.container_id
                                LEFT OUTER JOIN 
                                    sys.schemas s ON t.schema_id = s.schema_id
                                WHERE 
                                    t.NAME = 'tbl_logs' 
                                    AND t.is_ms_shipped = 0
                                    AND i.OBJECT_ID > 255 
                                GROUP BY 
                                    t.Name, s.Name, p.Rows").ToList().FirstOrDefault();
        }

    }
}
