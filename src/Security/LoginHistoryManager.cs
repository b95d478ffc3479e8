/*
 * Records login attempts and uses the recent failure count to decide whether a user may try again
 * and what follow-up to take. AddHistory writes one row per attempt, and getLastFailLogin counts
 * failed rows from the last ten minutes. IsValidTry turns that count into a yes or no against the
 * lower limit. check fills a Model against both limits, which sendAlertIfNeed then reads to send
 * SMS or email. Both checks are skipped when the license lacks SecurityCert and captcha is off.
 */
using BLL;
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using EDMs;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace BLL.Security
{
    public class LoginHistoryManager
    {
        /// <summary>
        /// Result of check: MaxTry holds the recent failure count rather than a limit. Action and
        /// ActionUpper keep the value 4 set in check unless their threshold is reached.
        /// </summary>
        public class Model
        {
            public int MaxTry { get; set; }
            public int maxFailedLogin { get; set; }
            public int maxFailedLoginUpper { get; set; }
            public int Action { get; set; }
            public int ActionUpper { get; set; }
        }

        /// <summary>
        /// درج تاریخچه لاگن
        /// </summary>
        public static void AddHistory(LogManager.RouteInfo info, string username, bool success, string message = null, int type = 0)
        {
            // Dates use local DateTime.Now, matching the local-time window in getLastFailLogin.
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                db.tbl_LoginHistory.Add
                    (new tbl_LoginHistory { Date = DateTime.Now, UserAgent = info.agent, IP = info.ip, username = username, result = success, detail = message, Type = type });
                db.SaveChanges();
            }
        }


        /// <summary>
        /// بررسی تعداد تلاشها
        /// </summary>
        public static bool IsValidTry(string username, LogManager.RouteInfo routeInfo, int max = 0)
        {

            // bool.Parse accepts only true or false text in any case, so any other value in the
            // captcha setting throws. A missing key counts as false.
            var captch = bool.Parse(ConfigurationManager.AppSettings["captcha"]?.ToString() ?? "false");
            if (!ClientLicenseManager.GetInstance().License.SecurityCert && !captch)
                return true;

            // A max of 0 means using maxFailedLogin from settings, falling back to 3 when that is
            // null or 0.
            if (max == 0)
            {
                max = (GeneralSetting.GetInstance()).maxFailedLogin ?? 0;
                if (max == 0)
                    max = 3;
            }
            int count = getLastFailLogin(username, (GeneralSetting.GetInstance()).calcFaildLoginByIp, routeInfo);

            // With max 3, two recent failures allow another try, while a third blocks it and logs
            // the threshold.
            var result = count < max;
            if (!result)
                LogManager.Instance.Log(routeInfo.username, routeInfo.agent, routeInfo.ip, "Account", "Login", "ReachFailedThreshold", count.ToString(), "maxFailedLogin=" + max);
            return result;
        }

        public static void sendAlertIfNeed(Model model, string username, LogManager.RouteInfo routeInfo)
        {
            // Action 1 selects SMS and 5 selects email, from either threshold; any other value
            // sends nothing.
            if (model.Action == 1 || model.Action == 5 || model.ActionUpper == 1 || model.ActionUpper == 5)
            {
                var user = Users.getUserByUsername(username);
                // The message reports MaxTry, the current failure count.
                var msg = string.Format($"تلاش ناموفق برای ورود به سامانه داشبورد صدف به تعداد {model.MaxTry}");
                if (!string.IsNullOrEmpty(user.Mobile))
                {
                    if (model.Action == 1 || model.ActionUpper == 1)
                    {
                        SmsUtils.SendSms(new List<string> { user.Mobile }, msg, routeInfo, true);
                    }
                }
                if (!string.IsNullOrEmpty(user.Email))
                {
                    if (model.Action == 5 || model.ActionUpper == 5)
                    {
                        EmailUtils.Send(new List<string> { user.Email }, "تلاش ناموفق", msg, routeInfo, true);
                    }
                }

            }
        }


        /// <summary>
        /// بررسی تعداد تلاشها
        /// </summary>
        public static Model check(string username, LogManager.RouteInfo routeInfo, int max = 0)
        {
            var captch = bool.Parse(ConfigurationManager.AppSettings["captcha"]?.ToString() ?? "false");
            var model = new Model { Action = 4, ActionUpper = 4 };
            if (!ClientLicenseManager.GetInstance().License.SecurityCert && !captch)
                return model;
            var setting = GeneralSetting.GetInstance();
            if (max == 0)
            {
                max = setting.maxFailedLogin ?? 0;
                if (max == 0)
                    max = 3;
            }
            var maxupper = setting.maxFailedLoginUpper;
            int count = getLastFailLogin(username, setting.calcFaildLoginByIp, routeInfo);
            model.maxFailedLoginUpper = maxupper;
            model.maxFailedLogin = max;
            model.MaxTry = count;
            bool found = false;
            // The thresholds are checked independently. With max 3, upper 10 and 4 failures, only
            // Action is set; at 10 failures both are. An upper limit of 0 or less disables the
            // second check.
            if (count >= max)
            {
                found = true;
                model.Action = setting.maxFailedLoginAction;
            }
            if (maxupper > 0 && count >= maxupper)
            {
                found = true;
                model.ActionUpper = setting.maxFailedLoginUpperAction;
            }
            if (found)
                LogManager.Instance.Log(routeInfo.username, routeInfo.agent, routeInfo.ip, "Account", "Login", "ReachFailedThreshold", username, Newtonsoft.Json.JsonConvert.SerializeObject(model));
            return model;
        }


        public static int getLastFailLogin(string username, bool calcFaildLoginByIp, LogManager.RouteInfo routeInfo)
        {
            int count;
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // Counts attempts from the last 600 seconds whose username matches
                // case-insensitively and, when calcFaildLoginByIp is set, whose IP matches; a null
                // result counts as a failure. Successful logins do not reset the count, and
                // failures simply age out of the window.
                count = db.tbl_LoginHistory.Where(m => m.Date > System.Data.Entity.DbFunctions.AddSeconds(System.DateTime.Now, -10 * 60)).Where(m => m.username.ToLower().Equals(username.ToLower()) && (calcFaildLoginByIp ? (m.IP.Equals(routeInfo.ip)) : true)).Where(m => !(m.result ?? false)).Count();
            }
            return count;
        }
    }
}
