/*
 * Reads the single application settings row and turns it into a cached settings object that drives
 * login checks and login notifications. Settings.GetSettings loads that row, or creates it, and
 * fills in a missing language or brand. GeneralSetting.GetInstance builds one process-wide
 * GeneralSetting from the row by deserializing its JsonProps column and applying defaults.
 * PreventLoginRules checks date, time, IP range, location, port and failed-login limits against a
 * request's RouteInfo, and keeps the result of each check so ToString can describe why a login was
 * refused. SendMessageByLogin raises a notification event for each login outcome and can send
 * templated SMS and email; Settings.TestEmail sends a test message over SMTP with a temporary
 * certificate callback.
 */
using BLL.Log;
using BLL.Process.NotificationMnagaer;
using BLL.Security;
using EDMs;
using MySql.Data.MySqlClient;
using MySql.Data.Types;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace BLL.Process
{
    public class Settings
    {
        /// <summary>
        /// Language codes stored in tbl_Settings.Language; GetSettings writes Language_Persian (0)
        /// whenever the column is empty.
        /// </summary>
        public const int Language_Persian = 0;
        public const int Language_English = 1;
        /// <summary>
        /// TestEmail holds this lock while it swaps ServicePointManager's process-wide certificate
        /// callback. Without it, two concurrent tests could each install their own callback and
        /// then restore the other's.
        /// </summary>
        private static readonly object mailTestLock = new object();

        /// <summary>
        /// This method reads settings from db, creating defaults when missing
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public static tbl_Settings GetSettings(DashboardAppDataEntities db)
        {
            // Only the first row is read, so the table acts as a single-row store for all
            // settings.
            var set = db.tbl_Settings.FirstOrDefault();
            // When the table is empty, a row is inserted with Persian and the "title" app setting.
            // It is saved at once so that later calls find it.
            if (set == null)
            {
                set = new tbl_Settings();
                set.Language = Language_Persian;
                set.Brand = ConfigurationManager.AppSettings["title"];
                db.tbl_Settings.Add(set);
                db.SaveChanges();
            }
            // A row written elsewhere may still hold nulls, so each missing field is filled in and
            // saved on its own.
            if (set.Language == null)
            {
                set.Language = Language_Persian;
                db.SaveChanges();
            }
            if (set.Brand == null)
            {
                set.Brand = ConfigurationManager.AppSettings["title"];
                db.SaveChanges();
            }
            return set;
        }

        /// <summary>
        /// This method test email
        /// </summary>
        /// <param name="model"></param>
        public static void TestEmail(MailModel model, LogManager.RouteInfo routeInfo, out X509Certificate2 cert)
        {
            // Mail settings are stored as JSON in tbl_Settings.Mail. A null column falls back to
            // "{}", which gives a MailModel with every property unset.
            var mail = JsonConvert.DeserializeObject<MailModel>(GetSettings(new DashboardAppDataEntities())?.Mail ?? "{}");
            // If the form sends the eight-asterisk placeholder, the saved password is used so the
            // user need not type it again. The saved value goes through the Security helper, and
            // if that throws, the stored text is used as it is.
            if(mail!=null && !string.IsNullOrEmpty(mail.password) && model.password.Equals("********"))
            {
                try
                {
                    model.password = Obfuscator.DeObfuscate(mail.password, routeInfo);
                }
                catch(Exception)
                {
                    model.password = mail.password;
                }
            }
            SmtpClient client = new SmtpClient();
            // port and timeout are nullable, and .Value throws InvalidOperationException when
            // either is missing. MailModel marks both as Required. SmtpClient.Timeout is in
            // milliseconds.
            client.Port = model.port.Value;
            client.Host = model.host;
            client.EnableSsl = model.ssl;
            client.Timeout = model.timeout.Value;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.UseDefaultCredentials = false;
            client.Credentials = new System.Net.NetworkCredential(model.username, model.password);
            // The callback lambda writes to xcert and validate. This lets the catch block see
            // which certificate the server presented and whether it passed.
            X509Certificate2 xcert = null;
            bool validate = false;
            string msg = "";
            lock (mailTestLock)
            {
            // The current callback is saved here so the finally block can put it back.
            var previousCallback = ServicePointManager.ServerCertificateValidationCallback;
            // This replaces the process-wide certificate callback for the duration of this test
            // only; the previous callback is restored once the send completes.
            ServicePointManager.ServerCertificateValidationCallback =
                   new System.Net.Security.RemoteCertificateValidationCallback(
                        (s, certificate, chain, sslPolicyErrors) =>
                        {
                             // CertificateTools.Validate makes the TLS decision from the
                             // certificate, the host and approveHash. If it returns false, the
                             // handshake is rejected and Send throws.
                             validate = CertificateTools.Validate(certificate, out xcert, model.host, model.approveHash, routeInfo, "Email", new { host = model.host, port = model.port, username = model.username, ssl = model.ssl });
                            return validate;
                        }
               );
            MailMessage mail_message = new MailMessage();
            // The message goes from the account username to itself, so username must be a valid
            // mail address; otherwise MailAddress throws FormatException.
            mail_message.From = new MailAddress(model.username);
            mail_message.To.Add(new MailAddress(model.username));
            mail_message.Subject = "تست سرور پست الکترونیک";
            mail_message.Body = "این نامه جهت تست سرور پست الکترونیک، توسط سامانه داشبورد صدف ارسال شده است. \r\n            معنی دریافت این نامه، درست بودن تنظیمات اتصال می\u200Cباشد.";
            mail_message.BodyEncoding = UTF8Encoding.UTF8;
            mail_message.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
            mail_message.IsBodyHtml = true;
            // cert stays null after a successful send. It is set only in the catch block below.
            cert = null;
            try
            {
                client.Send(mail_message);
            }
            catch (Exception ex)
            {
                // On any failure, the certificate the server presented (if any) is handed back to
                // the caller through cert.
                cert = xcert;
                // A certificate that was presented and rejected raises SolmerioException with type
                // 2. Every other failure, including one where no certificate was seen, is wrapped
                // in UserErrorException.
                if(!validate && xcert != null)
                {
                    throw new SolmerioException() { type = 2, title = msg };
                }
                throw new UserErrorException(ex);
            }
            finally
            {
                // Restoring the callback in finally keeps the override limited to this send, even
                // when Send throws.
                ServicePointManager.ServerCertificateValidationCallback = previousCallback;
            }
            }
        }
    }
    /// <summary>
    /// Shape of the SMTP settings, both as submitted from the form and as stored in the Mail JSON
    /// column. The Required attributes supply the validation messages.
    /// </summary>
    public class MailModel
    {
        [Required(ErrorMessage = "شماره پورت را وارد کنید")]
        [Display(Name = "پورت")]
        public int? port { get; set; }
        [Required(ErrorMessage = "آدرس سرور SMTP را وارد کنید")]
        [Display(Name = "آدرس سرور")]
        public string host { get; set; }
        public bool ssl { get; set; }
        [Required(ErrorMessage = "مهلت دریافت پاسخ را وارد کنید")]
        [Display(Name = "مهلت دریافت پاسخ")]
        public int? timeout { get; set; }
        [Required(ErrorMessage = "نام کاربری را وارد کنید")]
        [Display(Name = "نام کاربری")]
        public string username { get; set; }
        [Required(ErrorMessage = "کلمه عبور را وارد کنید")]
        [Display(Name = "کلمه عبور")]
        public string password { get; set; }
        /// <summary>
        /// Certificate hash passed to CertificateTools.Validate together with the host.
        /// </summary>
        public string approveHash { get; set; }
    }

    /// <summary>
    /// Serves as both the cached settings object and the JSON shape of tbl_Settings.JsonProps. The
    /// private constructor deserializes JsonProps into a second GeneralSetting, then copies its
    /// values and applies defaults.
    /// </summary>
    public class GeneralSetting
    {
        /// <summary>
        /// Holds only data here: a switch plus rules keyed by controller, action and type, each
        /// with a count.
        /// </summary>
        public class RateLimitConfig
        {
            public class RateLimitRule
            {
                public string controller { get; set; }
                public string action { get; set; }
                public string type { get; set; }
                public int count { get; set; }
            }
            public bool enable { get; set; }
            public List<RateLimitRule> rules { get; set; }
        }
        /// <summary>
        /// type lists the channels (TYPE_SMS, TYPE_EMAIL) and when lists the outcomes
        /// (WHEN_SUCCESSFUL, WHEN_UNSUCCESSFUL) that trigger a message. template holds the text
        /// that FillTemplate fills in.
        /// </summary>
        public class SendMessageByLogin
        {
            public const int TYPE_SMS = 0;
            public const int TYPE_EMAIL = 1;

            public const int WHEN_SUCCESSFUL = 0;
            public const int WHEN_UNSUCCESSFUL = 1;

            public const int MODE_WEB = 0;
            public const int MODE_MOBILE = 1;

            public bool enable { get; set; }
            public List<int> type { get; set; }
            public List<int> when { get; set; }
            public string template { get; set; }

            public static void SendMessage(string username, int when, LogManager.RouteInfo routeInfo, string detail, int mode = MODE_WEB)
            {
                // Looks the user up by name and delegates. If no user is found, the overload below
                // still raises the notification event but sends nothing.
                SendMessage(Users.getUserByUsername(username), when, routeInfo, detail, mode);
            }
            public static void SendMessage(EDMs.security_Users user, int when, LogManager.RouteInfo routeInfo, string detail, int mode = MODE_WEB)
            {
                // The event is raised on every call, before the null-user check: event 5 for
                // WHEN_SUCCESSFUL and event 6 for any other value of when.
                if (when == WHEN_SUCCESSFUL)
                {
                    BLL.Process.NotificationMnagaer.NotificationEventManager.Instance.notifyUserEvent(5, new BLL.Process.NotificationMnagaer.NotificationEventManager.GetUserMessage(user), routeInfo);
                }
                else
                {
                    BLL.Process.NotificationMnagaer.NotificationEventManager.Instance.notifyUserEvent(6, new BLL.Process.NotificationMnagaer.NotificationEventManager.GetUserMessage(user), routeInfo);
                }
                if (user == null)
                {
                    return;
                }
                // The cached GeneralSetting always sets sendMessageByLogin in its constructor. The
                // fallback here only covers an instance built some other way.
                var model = GeneralSetting.GetInstance().sendMessageByLogin ?? new SendMessageByLogin();
                if (!model.enable)
                {
                    return;
                }
                // A message goes out only when this outcome is in the configured when list. A null
                // list sends nothing.
                if (model.when?.Contains(when) ?? false)
                {
                    // now is read once so that the SMS and email copies show the same date and
                    // time.
                    var now = DateTime.Now;
                    // Two copies are built. The SMS copy inserts values unchanged. The email copy
                    // HTML-encodes them and then has each newline turned into <br />.
                    var body = FillTemplate(model.template, when, routeInfo, detail, now, m => m);
                    var mailBody = FillTemplate(model.template, when, routeInfo, detail, now, WebUtility.HtmlEncode);
                    // The sends run on a background task. The caller returns without waiting for
                    // delivery, and exceptions thrown inside the task do not reach it.
                    Task.Factory.StartNew(() =>
                    {
                        if (model.type?.Contains(TYPE_SMS) ?? false)
                        {
                            // SMS goes to the user's Mobile and email to the user's Email, each as
                            // a one-item list.
                            BLL.Process.SmsUtils.SendSms(new List<string>() { user.Mobile }, body, null, true);
                        }
                        if (model.type?.Contains(TYPE_EMAIL) ?? false)
                        {
                            BLL.Process.EmailUtils.Send(new List<string>() { user.Email }, "اطلاعیه زمان ورود", mailBody.Replace("\n", "<br />"), routeInfo, true);
                        }
                    });
                }

            }

            private static string FillTemplate(string template, int when, LogManager.RouteInfo routeInfo, string detail, DateTime now, Func<string, string> encode)
            {
                var body = template?.Replace("@when", when == WHEN_SUCCESSFUL ? "ورود موفق" : "ورود ناموفق");
                body = body?.Replace("@brand", encode(GeneralSetting.GetInstance().Brand));
                body = body?.Replace("@detail", encode(detail));
                body = body?.Replace("@ip", encode(routeInfo.ip));
                body = body?.Replace("@agent", encode(routeInfo.agent));
                body = body?.Replace("@path", encode(routeInfo.path));
                body = body?.Replace("@date", CommonUtils.PersianDateString(now));
                body = body?.Replace("@time", CommonUtils.PersianTimeString(now));
                return body;
            }
        }
        /// <summary>
        /// checkAll returns true only when every configured condition holds. A condition left unset
        /// (zero, null or an empty list) counts as met. The is* fields hold the results of the last
        /// checkAll, and ToString reads them.
        /// </summary>
        public class PreventLoginRules
        {
            private bool isDate;
            private bool isTime;
            private bool isIp;
            private bool isLocation;
            private bool isPort;
            private bool isMaxFail;

            public int port { get; set; }
            public string ip { get; set; }
            public int maxFailedLogin { get; set; }
            public List<int> users { get; set; }
            public List<int> roles { get; set; }
            public List<string> locations { get; set; }
            /// <summary>
            /// date bounds are strings parsed by CommonUtils.GetDateFromPersionStringDate. time
            /// bounds are "hh:mm" strings.
            /// </summary>
            public Range date { get; set; }
            public Range time { get; set; }

            internal bool checkDate()
            {
                // With neither bound set, every date passes. A missing or unparsable bound becomes
                // DateTime.MinValue or MaxValue, and both bounds are inclusive.
                if (date?.from == null && date?.to == null)
                {
                    return true;
                }
                var fromDate = CommonUtils.GetDateFromPersionStringDate(date?.from);
                var toDate = CommonUtils.GetDateFromPersionStringDate(date?.to);
                if (!fromDate.HasValue)
                    fromDate = DateTime.MinValue;
                if (!toDate.HasValue)
                    toDate = DateTime.MaxValue;
                if (DateTime.Now >= fromDate)
                    if (DateTime.Now <= toDate)
                        return true;
                return false;
            }

            internal bool checkTime()
            {
                if (time?.from == null && time?.to == null)
                {
                    return true;
                }
                // A missing bound defaults to 00:00 or 23:59. The format needs two-digit hours and
                // minutes, and anything else throws FormatException. The range does not wrap past
                // midnight: from 22:00 to 06:00, no time is both at least 22:00 and at most 06:00.
                var fromTime = TimeSpan.ParseExact(time?.from ?? "00:00", @"hh\:mm", null);
                var toTime = TimeSpan.ParseExact(time?.to ?? "23:59", @"hh\:mm", null);
                if (DateTime.Now.TimeOfDay >= fromTime)
                    if (DateTime.Now.TimeOfDay <= toTime)
                        return true;
                return false;
            }

            internal bool checkUserId(int userId)
            {
                // An empty or null list matches every user id.
                if (users == null || users.Count == 0)
                {
                    return true;
                }
                if (users.Contains(userId))
                {
                    return true;
                }
                return false;
            }

            internal bool checkRoles(List<int> userRoles)
            {
                // No configured roles matches everyone. A null role list for the user fails, and
                // otherwise any shared role id is enough.
                if (roles == null || roles.Count == 0)
                {
                    return true;
                }
                if (userRoles == null)
                {
                    return false;
                }
                if (userRoles.Intersect(roles).Any())
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// locations holds Country values from tbl_Location_Ip, and an empty list matches every
            /// address. A missing or non-IPv4 address fails.
            /// </summary>
            internal bool checkLocation(string ip)
            {
                if (locations == null || locations.Count == 0)
                {
                    return true;
                }
                if (string.IsNullOrEmpty(ip))
                {
                    return false;
                }
                var ipItems = ip.Split('.');
                if (ipItems.Length != 4)
                {
                    return false;
                }
                byte[] ipbytes = IPAddress.Parse(string.Join(".", Enumerable.Reverse(ipItems).ToList())).GetAddressBytes();
                var address = BitConverter.ToUInt32(ipbytes, 0);
                using (var db = new DashboardAppDataEntities())
                {
                    // Passes when the address falls inside any stored From..To range (inclusive)
                    // that belongs to one of the listed countries.
                    var query = db.tbl_Location_Ip.Any(m => locations.Contains(m.Country) && m.From <= address && m.To >= address);
                    if (query)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// The rule's ip is a CIDR string "a.b.c.d/n". An empty rule matches everyone. A
            /// malformed rule, or a user address that is not four dotted parts, fails.
            /// </summary>
            internal bool checkIPRange(string userIp)
            {
                if (string.IsNullOrEmpty(ip))
                {
                    return true;
                }

                if (string.IsNullOrEmpty(userIp))
                {
                    return false;
                }
                string[] ipItems = userIp.Split('.');
                if (ipItems.Length != 4)
                {
                    return false;
                }
                byte[] ipbytes = IPAddress.Parse(userIp).GetAddressBytes();
                var address = BitConverter.ToUInt32(ipbytes, 0);

                ipItems = ip.Split('/');
                if (ipItems.Length != 2)
                {
                    return false;
                }
                var ipAddress = ipItems[0];
                var linkItem = ipItems[1];
                ipItems = ipAddress.Split('.');
                if (ipItems.Length != 4)
                {
                    return false;
                }
                int networkLength;
                if (!int.TryParse(linkItem, out networkLength))
                {
                    return false;
                }

                IPAddress ipAddress1 = IPAddress.Parse(ipAddress);
                int prefixLength = networkLength;

                // Builds the mask from the most significant byte down. For /24, uint.MaxValue << 8
                // = 0xFFFFFF00; GetBytes gives [00,FF,FF,FF], which reversed is [FF,FF,FF,00]. /0
                // is special-cased because C# takes a uint shift count mod 32, so << 32 would
                // leave all ones.
                var maskBytes = Enumerable.Reverse(BitConverter.GetBytes(prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength))).ToArray();

                byte[] network = new byte[ipAddress1.GetAddressBytes().Length];
                byte[] broadcast = new byte[ipAddress1.GetAddressBytes().Length];

                for (int i = 0; i < ipAddress1.GetAddressBytes().Length; i++)
                {
                    network[i] = (byte)(ipAddress1.GetAddressBytes()[i] & maskBytes[i]);
                    broadcast[i] = (byte)(ipAddress1.GetAddressBytes()[i] | ~maskBytes[i]);
                }

                IPAddress networkAddress = new IPAddress(network);
                IPAddress broadcastAddress = new IPAddress(broadcast);
                var userIpInt = BitConverter.ToUInt32(networkAddress.GetAddressBytes(), 0);
                var userToIpInt = BitConverter.ToUInt32(broadcastAddress.GetAddressBytes(), 0);


                // The user address passes when it lies between the network and broadcast
                // addresses, both ends included.
                return IsInRange(IPAddress.Parse(userIp), networkAddress, broadcastAddress);
            }

            public bool IsInRange(IPAddress address, IPAddress lowerInclusive, IPAddress upperInclusive)
            {
                var fam = lowerInclusive.AddressFamily;
                byte[] lowerBytes = lowerInclusive.GetAddressBytes();
                byte[] upperBytes = upperInclusive.GetAddressBytes();

                if (address.AddressFamily != fam)
                {
                    //Address families don't match.
                    return false;
                }

                byte[] addressBytes = address.GetAddressBytes();

                bool lowerBoundary = true, upperBoundary = true;

                for (int i = 0; i < lowerBytes.Length &&
                    (lowerBoundary || upperBoundary); i++)
                {
                    if ((lowerBoundary && addressBytes[i] < lowerBytes[i]) ||
                        (upperBoundary && addressBytes[i] > upperBytes[i]))
                    {
                        return false;
                    }

                    lowerBoundary &= (addressBytes[i] == lowerBytes[i]);
                    upperBoundary &= (addressBytes[i] == upperBytes[i]);
                }

                return true;
            }
            /// <summary>
            /// A limit of 0 turns this check off. An empty username fails, and otherwise
            /// LoginHistoryManager.IsValidTry decides against maxFailedLogin.
            /// </summary>
            internal bool checkMaxFailedLogin(string username, LogManager.RouteInfo routeInfo)
            {
                if (maxFailedLogin == 0)
                {
                    return true;
                }
                if (string.IsNullOrEmpty(username))
                {
                    return false;
                }
                return LoginHistoryManager.IsValidTry(username, routeInfo, maxFailedLogin);
            }

            internal bool checkPort(int clientPort)
            {
                // Port 0 means any client port is accepted.
                if (port == 0)
                {
                    return true;
                }
                if (port == clientPort)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Every check runs, with no short-circuit, so all is* flags are refreshed for ToString
            /// even after one fails.
            /// </summary>
            internal bool checkAll(List<int> userRoles, int id, string username, LogManager.RouteInfo routeInfo)
            {
                isDate = checkDate();
                isTime = checkTime();
                isIp = checkIPRange(routeInfo.ip);
                isLocation = checkLocation(routeInfo.ip);
                isPort = checkPort(routeInfo.port);
                isMaxFail = checkMaxFailedLogin(username, routeInfo);
                return isDate && isTime && isIp && isLocation && isPort && isMaxFail;
            }

            public class Range
            {
                public string from { get; set; }
                public string to { get; set; }
            }

            /// <summary>
            /// Reports the first failed check in a fixed order: failed logins, location, time,
            /// date. IP and port failures give empty text. Before checkAll has run, every flag is
            /// false, so the failed-login text is returned.
            /// </summary>
            public override string ToString()
            {
                if (!isMaxFail)
                {
                    return string.Format(" به مدت ۱۰ دقیقه و به دلیل تعداد {0} ورود ناموفق به برنامه", maxFailedLogin);
                }
                else if (!isLocation)
                {
                    return string.Format(" به دلیل موقعیت مکانی شما");
                }
                else if (!isTime)
                {
                    // Re-parses the bounds with the same defaults as checkTime. TimeSpan formats
                    // as hh:mm:ss.
                    var fromTime = TimeSpan.ParseExact(time?.from ?? "00:00", @"hh\:mm", null);
                    var toTime = TimeSpan.ParseExact(time?.to ?? "23:59", @"hh\:mm", null);
                    return string.Format(" امکان ورود از ساعت {0} تا ساعت {1}", fromTime, toTime);
                }
                else if (!isDate)
                {
                    // A missing date bound is shown as a fixed placeholder word instead of a date.
                    var fromDate = date?.from ?? "نامشخص";
                    var toDate = date?.to ?? "نامشخص";
                    return string.Format(" امکان ورود از تاریخ {0} تا تاریخ {1}", fromDate, toDate);
                }
                else if (!isIp)
                {
                    return string.Format("");
                }
                else if (!isPort)
                {
                    return string.Format("");
                }
                return "";
            }
        }
        /// <summary>
        /// Data only: a switch plus a list of links, each with a numeric type.
        /// </summary>
        public class CDN
        {
            public class CdnItem
            {
                public string link { get; set; }
                public int type { get; set; }
            }
            public bool enable { get; set; }
            public List<CdnItem> items { get; set; }
        }

        public class SmsInfo
        {
            public string url { get; set; }
            public int method { get; set; }
            public string contactJoinBefore { get; set; }
            public string contactJoinAfter { get; set; }
            public string contactJoinSeparator { get; set; }
            public string data { get; set; }
            public string dataType { get; set; }
            public bool debug { get; set; }
            public string contentType { get; set; }
            public List<KeyValue> headers { get; set; }

            /// <summary>
            /// Builds SmsInfo from appSettings keys. SmsMethod "post" (any case) or a missing key
            /// gives 0, and anything else gives 1.
            /// </summary>
            public static SmsInfo GetFormWebConfig()
            {
                var info = new SmsInfo();
                info.url = ConfigurationManager.AppSettings["SmsUrl"];
                info.method = (ConfigurationManager.AppSettings["SmsMethod"] ?? "POST").Equals("post", StringComparison.InvariantCultureIgnoreCase) ? 0 : 1;
                info.dataType = ConfigurationManager.AppSettings["SmsDataType"] ?? "json";
                info.contentType = ConfigurationManager.AppSettings["SmsContentType"] ?? "application/x-www-form-urlencoded";
                // The pattern splits on '|' into before, after and separator. The default gives a
                // quote, a quote and a comma. A pattern with fewer than three parts throws
                // IndexOutOfRangeException.
                var contactJoinPattern = (ConfigurationManager.AppSettings["SmsContactJoinPattern"] ?? "\"|\"|,").Split('|');
                info.contactJoinBefore = contactJoinPattern[0];
                info.contactJoinAfter = contactJoinPattern[1];
                info.contactJoinSeparator = contactJoinPattern[2];
                info.data = ConfigurationManager.AppSettings["SmsData"];
                // SmsHeaders must be a JSON object of string pairs. The default includes
                // Content-Type set to the contentType chosen above.
                var headers = JsonConvert.DeserializeObject<Dictionary<string, string>>(ConfigurationManager.AppSettings["SmsHeaders"] ?? "{\"cache-control\":\"no-cache\", \"Accept\":\"*/*\", \"Content-Type\":\"" + info.contentType + "\"}");
                info.headers = new List<KeyValue>();
                headers.Select(m => m).ToList().ForEach(m =>
                {
                    info.headers.Add(new KeyValue(m.Key, m.Value));
                });
                return info;
            }
        }

        public class TelegramModel
        {
            public int apiId { get; set; }
            public string apiHash { get; set; }
            public string phone { get; set; }
        }

        /// <summary>
        /// Single cached instance. syncLock guards both reading and replacing it.
        /// </summary>
        private static GeneralSetting instance;
        private static System.Object syncLock = new System.Object();
        /// <summary>
        /// Smallest allowed maxUploadLength; the constructor raises any value at or below it.
        /// </summary>
        public const int MAX_UPLOADT_LEN_MIN = 1024;

        /// <summary>
        /// Codes stored in integrityFailActions. When the list is empty, the constructor sets it to
        /// ALERT and LOG.
        /// </summary>
        public const int INTEGRITY_FAIL_ACTION_PREVENT = 0;
        public const int INTEGRITY_FAIL_ACTION_LOG = 1;
        public const int INTEGRITY_FAIL_ACTION_ALERT = 2;

        /// <summary>
        /// Codes for the maxFailedLogin*Action settings. 0 is not one of them, so the constructor
        /// treats 0 as unset.
        /// </summary>
        public const int MAX_FAIL_ACTION_ALERT_SMS = 1;
        public const int MAX_FAIL_ACTION_ALERT_EMAIL = 5;
        public const int MAX_FAIL_ACTION_CAPTCHA = 2;
        public const int MAX_FAIL_ACTION_DISABLE = 3;
        public const int MAX_FAIL_ACTION_IGNORE = 4;

        public class IconInfo
        {
            public string type { get; set; }
            public int name { get; set; }
        }
        public string Brand { get; set; }
        public int Language { get; set; }
        public int defaultRole { get; set; }
        public bool publicSignup { get; set; }
        public bool? loginPics { get; set; }
        public List<IconInfo> pics { get; set; }
        public bool? savePasswordAbility { get; set; }
        public string loginPageText { get; set; }
        public int? maxFailedDeactiveTime { get; set; }
        public int? maxFailedLogin { get; set; }
        public int maxFailedLoginAction { get; set; }

        public int maxFailedLoginUpper { get; set; }
        public int maxFailedLoginUpperAction { get; set; }
        public int maxFailedLoginTwoFactor { get; set; }
        public int maxFailedLoginTwoFactorAction { get; set; }

        public bool calcFaildLoginByIp { get; set; }
        public int sessionTime { get; set; }
        public int exportDataMaxRow { get; set; }
        public int maxUploadLength { get; set; }
        public List<PreventLoginRules> preventLoginRules { get; set; }
        public SendMessageByLogin sendMessageByLogin { get; set; }
        public CDN cdn { get; set; }
        public bool preventLogin { get; set; }
        public List<int> integrityFailActions { get; set; }
        public string smsApprovedHash { get; set; }
        public string supportTitle { get; set; }
        public string supportLink { get; set; }
        public string supportDesc { get; set; }
        public RateLimitConfig ratelimit { get; set; }
        /// <summary>
        /// Builds the instance on first use. force = true reloads it from the database and replaces
        /// it, but callers still holding the old object keep its values. The lock is held during
        /// the database read, so concurrent callers wait.
        /// </summary>
        public static GeneralSetting GetInstance(bool force = false)
        {
            lock (syncLock)
            {
                if (instance == null || force)
                {
                    instance = new GeneralSetting(Settings.GetSettings(new DashboardAppDataEntities()));
                }
                return instance;
            }
        }

        /// <summary>
        /// Json.NET uses this public constructor when the private constructor deserializes
        /// JsonProps.
        /// </summary>
        public GeneralSetting() { }
        private GeneralSetting(tbl_Settings settings)
        {
            // Brand, Language and defaultRole come from table columns. Every other setting comes
            // from the JsonProps JSON.
            Brand = settings.Brand ?? ConfigurationManager.AppSettings["title"];
            Language = settings.Language ?? Settings.Language_Persian;
            defaultRole = settings.DefaultRole ?? 0;
            // A null JsonProps becomes "{}", which yields an object whose properties all hold
            // their type defaults.
            var x = JsonConvert.DeserializeObject<GeneralSetting>(settings.JsonProps ?? "{}");
            publicSignup = x.publicSignup;
            loginPageText = x.loginPageText ?? "نرم افزار داشبورد مدیریتی \u200Cبه شما کمک می\u200Cکند وضعیت جاری کسب و کار خود را به روشی مناسب، ساده و قابل فهم درک کنید. داشبورد صدف با اتصال به سیستم\u200Cهای اطلاعاتی موجود در شرکت یا سازمان شما و با ترکیب اطلاعات آن\u200Cها، گزارش\u200Cهای ترکیبی و جامعی از وضعیت شرکت به صورت درلحظه به شما ارائه می\u200Cکند.";
            maxFailedDeactiveTime = x.maxFailedDeactiveTime;
            sessionTime = x?.sessionTime ?? 0;
            exportDataMaxRow = x?.exportDataMaxRow ?? 0;
            maxUploadLength = x?.maxUploadLength ?? MAX_UPLOADT_LEN_MIN;
            preventLoginRules = x?.preventLoginRules;
            preventLogin = x?.preventLogin ?? false;
            integrityFailActions = x?.integrityFailActions ?? new List<int>();
            sendMessageByLogin = x?.sendMessageByLogin ?? new SendMessageByLogin();
            cdn = x?.cdn ?? new CDN();
            supportLink = x.supportLink;
            supportTitle = x.supportTitle;
            supportDesc = x.supportDesc;
            maxFailedLogin = x.maxFailedLogin;
            maxFailedLoginUpper = x?.maxFailedLoginUpper ?? 0;
            maxFailedLoginUpperAction = x?.maxFailedLoginUpperAction ?? 0;
            maxFailedLoginAction = x?.maxFailedLoginAction ?? 0;
            maxFailedLoginTwoFactor = x?.maxFailedLoginTwoFactor ?? 0;
            maxFailedLoginTwoFactorAction = x?.maxFailedLoginTwoFactorAction ?? 0;
            calcFaildLoginByIp = x?.calcFaildLoginByIp ?? false;
            smsApprovedHash = x?.smsApprovedHash;
            // savePasswordAbility and loginPics default to true when the JSON omits them.
            savePasswordAbility = x?.savePasswordAbility ?? true;
            loginPics = x?.loginPics ?? true;
            pics = x?.pics;
            ratelimit = x?.ratelimit;
            // A missing template falls back to the outcome text, a blank line, then the brand.
            if (String.IsNullOrEmpty(sendMessageByLogin.template))
            {
                sendMessageByLogin.template = "@when\n\n@brand";
            }
            // 0 means unset and becomes 20, and a negative value becomes 1. Example: -5 becomes 1
            // and 0 becomes 20.
            if (sessionTime == 0)
            {
                sessionTime = 20;
            }
            if (sessionTime < 1)
            {
                sessionTime = 1;
            }
            if (integrityFailActions.Count == 0)
            {
                integrityFailActions = new List<int>() { INTEGRITY_FAIL_ACTION_ALERT, INTEGRITY_FAIL_ACTION_LOG };
            }
            // A non-positive row limit becomes 200.
            if (exportDataMaxRow <= 0)
            {
                exportDataMaxRow = 200;
            }
            if (maxUploadLength <= MAX_UPLOADT_LEN_MIN)
            {
                maxUploadLength = MAX_UPLOADT_LEN_MIN;
            }
            // The failure limits default to 3 (first tier), 10 (upper tier) and 3 (two-factor
            // tier).
            if (maxFailedLogin <= 0 || !maxFailedLogin.HasValue)
            {
                maxFailedLogin = 3;
            }
            if (maxFailedLoginUpper <= 0)
            {
                maxFailedLoginUpper = 10;
            }
            // An unset action defaults to CAPTCHA for the first and two-factor tiers and to
            // DISABLE for the upper tier.
            if (maxFailedLoginAction == 0)
            {
                maxFailedLoginAction = MAX_FAIL_ACTION_CAPTCHA;
            }
            if (maxFailedLoginUpperAction == 0)
            {
                maxFailedLoginUpperAction = MAX_FAIL_ACTION_DISABLE;
            }
            if (maxFailedLoginTwoFactor == 0)
            {
                maxFailedLoginTwoFactor = 3;
            }
            if (maxFailedLoginTwoFactorAction == 0)
            {
                maxFailedLoginTwoFactorAction = MAX_FAIL_ACTION_CAPTCHA;
            }

        }
    }
}
