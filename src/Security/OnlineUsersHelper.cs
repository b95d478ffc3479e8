/*
 * Tracks signed-in sessions in the tbl_OnlineUsers table, one row per user and client type keyed
 * by the cookie token, and enforces the licensed limit on concurrent users. At login CanLogin
 * checks the limit and add writes or reuses the row; on each request checkToken validates the
 * token and idle time while touchUserActivity refreshes LastActivity. Rows are removed by
 * kickOnLogout on logout, by kickUsers for a given list of users, and by cleanOnlineUsers for idle
 * web sessions. A failed check throws SolmerioException with forceSignout set, and logoffImp with
 * clearCookie expires the browser's auth, session and anti-forgery cookies.
 */
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using EDMs;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Security;

namespace BLL.Security
{
    public class OnlineUsersHelper
    {
        private static object sync = new object();

        public const int SESSION_TIMEOUT_SECOND = 60;

        /// <summary>
        /// Values stored in tbl_OnlineUsers.Type; cleanOnlineUsers purges only TYPE_WEB rows.
        /// </summary>
        public const int TYPE_WEB = 0;
        public const int TYPE_MOBILE = 1;


        /// <summary>
        /// Validates the request's token against the online list and, for cookies whose IsMobile is
        /// false, the idle time; it returns normally when the session is valid and otherwise throws
        /// through signout. Sessions opened by link skip every check.
        /// </summary>
        public static void checkToken(UserCookie userData, LogManager.RouteInfo routeInfo, string username)
        {

            if (userData.IsLoginByLink == true)
                return;

            using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
            {
                // The token is matched exactly and the username case-insensitively; a null token
                // is sent as DBNull, which the equality test never matches, so no row is found.
                var tableUser = ctx.Database.SqlQuery<checkModel>("select top 1 o.[LastActivity], u.sessionTime from dbo.tbl_OnlineUsers o inner join dbo.security_users u on u.Id = o.UserId where LOWER(u.Username) = @username and o.Token = @token and o.Token is not null",
                    new SqlParameter("username", username.ToLower()),
                    new SqlParameter("token", (object)userData.Token ?? DBNull.Value));

                checkModel row = null;
                // The query runs here, so a database error is turned into a forced sign-out
                // instead of propagating.
                try
                {
                    row = tableUser.FirstOrDefault();
                }
                catch (Exception ex)
                {
                    signout();
                }

                // signout always throws, so the code below only runs with a non-null row.
                if (row == null)
                {
                    LogManager.Instance.Log(routeInfo.username, routeInfo.agent, routeInfo.ip, "OnlineUsers", "Kick", "Ok", routeInfo.username, "به دلیل نبود رکورد در لیست کاربران آنلاین");
                    signout();
                }

                if (userData.IsMobile == false)
                {
                    // The user's own session time wins over the global setting when it is
                    // positive, and the result is at least one minute: global 20 with user 0 gives
                    // 20, user 45 gives 45, and both 0 gives 1.
                    var sessionTime = GeneralSetting.GetInstance(false).sessionTime;
                    if (row.sessionTime > 0)
                        sessionTime = row.sessionTime;
                    if (sessionTime < 1)
                        sessionTime = 1;

                    // With a 20-minute limit and LastActivity at 10:00, a request at 10:21 logs
                    // the idle minutes and signs the user out.
                    if (row.LastActivity.AddMinutes(sessionTime) < DateTime.Now)
                    {
                        LogManager.Instance.Log(routeInfo.username, routeInfo.agent, routeInfo.ip, "OnlineUsers", "Kick", "Ok", routeInfo.username, "Idle Time = " + (DateTime.Now - row.LastActivity).TotalMinutes.ToString() + " Min, SessionTime = " + sessionTime.ToString());
                        signout();
                    }
                }
            }
        }

        /// <summary>
        /// Throws rather than returns; callers rely on this to stop at each failed check.
        /// </summary>
        static void signout()
        {
            throw new SolmerioException("لطفا دوباره وارد برنامه شوید", "User name dos not exist in session. Please login again.") { forceSignout = true };
        }

        /// <summary>
        /// Refreshes LastActivity on the row matching the user and cookie token; checkToken and
        /// cleanOnlineUsers measure idle time from it. Unknown users, the Guest account and system
        /// users are left untouched, while a known user with no matching row is forced to sign in
        /// again.
        /// </summary>
        public static void touchUserActivity(string username, UserCookie userData)
        {
            DashboardAppDataEntities ctx = new DashboardAppDataEntities();
            var user = ctx.security_Users.FirstOrDefault(m => m.Username.ToLower().Equals(username.ToLower()));
            if (user == null || isGuest(user))
                return;


            var online = ctx.tbl_OnlineUsers.FirstOrDefault(m => m.UserId == user.Id && m.Token.Equals(userData.Token));
            if (online == null)
                throw new SolmerioException("Login again", "User name dos not exist in session. Please login again.") { forceSignout = true };

            online.LastActivity = DateTime.Now;
            ctx.SaveChanges();
        }

        static bool isGuest(security_Users user)
        {
            return user.Username.Equals("Guest", StringComparison.InvariantCultureIgnoreCase) || user.Type == Users.TYPE_SYSTEM_USERS;
        }

        /// <summary>
        /// Decrypts the forms cookie to get its token and deletes only the row for that token,
        /// leaving the user's other sessions in place; FormsAuthentication.Decrypt throws on a null
        /// or empty cookie.
        /// </summary>
        public static void kickOnLogout(int userId, string cookie)
        {
            var decrypt = FormsAuthentication.Decrypt(cookie);
            var userData = UserCookie.DecodeUserData(decrypt.UserData);
            if (userData.IsLoginByLink == true)
                return;

            using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
            {
                var online = ctx.tbl_OnlineUsers.FirstOrDefault(m => m.UserId == userId && m.Token.Equals(userData.Token));
                if (online != null)
                {
                    ctx.tbl_OnlineUsers.Remove(online);

                    ctx.SaveChanges();
                }
            }



        }

        /// <summary>
        /// Throws when letting this user in would exceed the licence limit. Other users are counted
        /// by distinct id, so several rows of one user count once and the user's own rows never
        /// count.
        /// </summary>
        public static void CanLogin(security_Users user, int type, LogManager.RouteInfo routeInfo)
        {

            DashboardAppDataEntities ctx = new DashboardAppDataEntities();
            var max = getMaxOnline(routeInfo);

            // count all except me
            var count = ctx.tbl_OnlineUsers.Where(m => m.UserId != user.Id).Select(m => m.UserId).Distinct().Count();
            // When the limit is reached, idle web rows are purged and the count is retaken: with a
            // limit of 5 and five other users of whom two are stale, the recount gives 3 and login
            // proceeds.
            if (count >= max)
            {
                cleanOnlineUsers();
                count = ctx.tbl_OnlineUsers.Where(m => m.UserId != user.Id).Select(m => m.UserId).Distinct().Count();
                if (count >= max)
                {
                    LogManager.Instance.Log(routeInfo, "OnlineUsers", nameof(CanLogin), "Ok", user.Username, "محدودیت کاربرهای آنلاین");

                    throw new SolmerioException("محدودیت کاربرهای آنلاین", $@"همکاران شما در حال استفاده از <b>سامانه صدف</b> می‌باشند. <br/>
                            کاربران آنلاین حداکثر می‌توانند برابر <b>{max.ToString().PersianDigit()}</b> کاربر باشند.
برای افزایش این تعداد لازم است مجوز جدیدی دریافت نمایید.<br/>
<small> اطلاعات بیشتر در<a href=http://www.product-site.example> www.product-site.example</a></small>");
                }
            }
        }

        /// <summary>
        /// Removes every row, web and mobile, of the listed users, so their next checkToken or
        /// touchUserActivity forces a sign-in. The usernames are looked up only for a single log
        /// entry, which is written even when no rows existed.
        /// </summary>
        public static void kickUsers(List<int> userMustLogout, string message, LogManager.RouteInfo routeInfo)
        {
            List<string> kickedUsers = null;

            using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
            {

                // Every matching row is taken here, for all listed users and all their sessions.
                var online = ctx.tbl_OnlineUsers.Where(m => userMustLogout.Contains(m.UserId)).ToList();
                if (online.Count > 0)
                {
                    foreach (var row in online)
                        ctx.tbl_OnlineUsers.Remove(row);
                    ctx.SaveChanges();
                }


                kickedUsers = ctx.security_Users.Where(m => userMustLogout.Contains(m.Id)).Select(m => m.Username).ToList();

            }

            LogManager.Instance.Log(routeInfo, "OnlineUsers", "Kick", "Ok", string.Join(", ", kickedUsers), message);
        }

        /// <summary>
        /// Reads the limit from the client licence: no licence gives 1, a UserCount of 0 means no
        /// limit, and otherwise the normal and read-only counts are added, so 10 and 3 give 13.
        /// </summary>
        private static int getMaxOnline(LogManager.RouteInfo routeInfo)
        {
            var license = ClientLicenseManager.GetInstance(false)?.License ?? null;
            var online = license?.UserCount ?? 1;
            var readonlyOnline = license?.UserCountReadonly ?? 0;


            if (online == 0)
                return int.MaxValue; // no limit
            else
                return online + readonlyOnline;

        }

        /// <summary>
        /// Deletes web rows idle longer than the global session time, using that setting rather
        /// than any per-user time. Mobile rows are kept, a session time of 0 disables the purge,
        /// and every error is ignored.
        /// </summary>
        public static void cleanOnlineUsers()
        {
            try
            {
                using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
                {
                    var session = GeneralSetting.GetInstance(false).sessionTime;
                    if (session == 0) return;
                    ctx.Database.ExecuteSqlCommand($"delete from dbo.tbl_OnlineUsers where [Type] = {TYPE_WEB} and [LastActivity] < @p", new SqlParameter("p", DateTime.Now.AddMinutes(-1 * session)));
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Keeps one row per user and type: a login of the same type reuses the row and overwrites
        /// its token, so the earlier session's cookie no longer matches and is signed out at its
        /// next check. A token change is logged before the overwrite.
        /// </summary>
        public static void add(UserCookie userCookie, string agent, security_Users user, int type, LogManager.RouteInfo routeInfo)
        {
            using (DashboardAppDataEntities ctx = new DashboardAppDataEntities())
            {
                var online = ctx.tbl_OnlineUsers.FirstOrDefault(m => m.UserId == user.Id && m.Type == type);
                if (online == null)
                {
                    online = new tbl_OnlineUsers();
                    online.UserId = user.Id;
                    ctx.tbl_OnlineUsers.Add(online);
                }
                if (online.Token != null && online.Token != userCookie.Token)
                {
                    LogManager.Instance.Log(routeInfo.username, routeInfo.agent, routeInfo.ip, "OnlineUsers", "RemoveOldSession", "Ok", routeInfo.username, "پاک کردن نشست قبلی کاربر");
                }
                online.Token = userCookie.Token;
                online.LastLogin = DateTime.Now;
                online.LastActivity = DateTime.Now;
                online.Agent = agent;
                online.Type = type;

                try
                {
                    ctx.SaveChanges();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// The steps run in order inside one catch-all, so an exception in one, such as a missing
        /// cookie failing decryption, ends the method quietly and skips the steps after it. An
        /// unknown username is passed on as user id 0.
        /// </summary>
        public static void logoffImp(HttpRequestBase Request, HttpSessionStateBase Session, string username, HttpResponseBase response = null, HttpResponse response1 = null)
        {
            try
            {
                // get forms authentication cookie
                var cookie = Request?.Cookies?.Get(FormsAuthentication.FormsCookieName)?.Value;

                // remove from online users
                OnlineUsersHelper.kickOnLogout(Users.getUserByUsername(username)?.Id ?? 0, cookie);

                // clear cookies
                clearCookie(response, response1);

                // session abandon
                Session?.Abandon();
            }
            catch (Exception ex) { }


        }

        /// <summary>
        /// Expires the forms authentication, session-id and anti-forgery cookies by sending
        /// replacements that hold an already expired ticket, with Expires 1000 minutes in the past
        /// so browsers drop them. The licence's SecurityCert flag turns on Secure and SameSite
        /// Strict for the last two; without it they go out with SameSite None. Either or both
        /// response objects may be given, and a null one is skipped.
        /// </summary>
        public static void clearCookie(HttpResponseBase response, HttpResponse response1)
        {
            var ticket = new FormsAuthenticationTicket(1, "NULL", DateTime.Now, DateTime.Now.AddMinutes(-1000), false, "", FormsAuthentication.FormsCookiePath);
            var secure = ClientLicenseManager.GetInstance(false)?.License?.SecurityCert ?? false;
            var encryptedTicket = FormsAuthentication.Encrypt(ticket);
            var formsCookie = new HttpCookie(FormsAuthentication.FormsCookieName, encryptedTicket)
            {
                HttpOnly = true,
                Path = FormsAuthentication.FormsCookiePath,
                Expires = DateTime.Now.AddMinutes(-1000)
            };

            var formsCookie2 = new HttpCookie("solmerio-session-id", encryptedTicket)
            {
                HttpOnly = true,
                Path = FormsAuthentication.FormsCookiePath,
                Expires = DateTime.Now.AddMinutes(-1000),
                Secure = secure,
                SameSite = secure ? SameSiteMode.Strict : SameSiteMode.None
            };


            var cookieAntiForgery = new HttpCookie(AntiForgeryCookieName, encryptedTicket)
            {
                HttpOnly = true,
                Path = FormsAuthentication.FormsCookiePath,
                Expires = DateTime.Now.AddMinutes(-1000),
                Secure = secure,
                SameSite = secure ? SameSiteMode.Strict : SameSiteMode.None
            };

            if (response != null)
            {
                response.Cookies.Add(formsCookie);
                response.Cookies.Add(formsCookie2);
                response.Cookies.Add(cookieAntiForgery);
            }

            if (response1 != null)
            {
                response1.Cookies.Add(formsCookie);
                response1.Cookies.Add(formsCookie2);
                response1.Cookies.Add(cookieAntiForgery);
            }
        }

        public const string AntiForgeryCookieName = "solmerio-anti-forgery";
        public const string AntiForgeryClientHeaderName = "__RequestVerificationToken";

        /// <summary>
        /// Row shape for the raw query in checkToken; Entity Framework maps result columns to these
        /// properties by name, so renaming either side breaks the mapping.
        /// </summary>
        public class checkModel
        {
            public DateTime LastActivity { get; set; }
            public int sessionTime { get; set; }
        }
    }
}
