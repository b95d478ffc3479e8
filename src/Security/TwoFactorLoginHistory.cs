/*
 * Stores each two-factor login attempt as a row holding the user id, the outcome and the local
 * time, and reacts when one user's failures pile up. Add records an attempt, maxFaild counts that
 * user's failed attempts from the last ten minutes, and Clear deletes every row for the user.
 * check compares that count with a threshold from GeneralSetting. When the threshold is reached,
 * it either sends a notice or throws, depending on a configured action code. Each method opens and
 * disposes its own database context, so no state is shared between calls.
 */
using BLL.Log;
using BLL.Process;
using EDMs;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Data.Entity;

namespace BLL.Security
{
    public class TwoFactorLoginHistory
    {
        public static void Add(int userId, bool result)
        {

            using (var context = new DashboardAppDataEntities())
            {
                var item = new tbl_TwoFactorLoginHistory
                {
                    Date = DateTime.Now,
                    result = result,
                    userId = userId
                };


                context.tbl_TwoFactorLoginHistory.Add(item);
                context.SaveChanges();
            }
        }

        public static void Clear(int userId)
        {
            using (var context = new DashboardAppDataEntities())
            {

                // This loads every row for the user, successes included, before removing them; if
                // the user has no rows, SaveChanges has nothing to write.
                var notMatch = context.tbl_TwoFactorLoginHistory.Where(m => m.userId == userId).ToList();
                context.tbl_TwoFactorLoginHistory.RemoveRange(notMatch);

                context.SaveChanges();
            }
        }

        public static int maxFaild(int id)
        {

            using (var context = new DashboardAppDataEntities())
            {
                // A null result counts as a failure. The 600-second cutoff is computed in the
                // database query, for example an attempt 9 minutes old is counted and one 11
                // minutes old is not. Both sides use local time, as Add does.
                return context.tbl_TwoFactorLoginHistory.Where(m => m.userId == id && !(m.result ?? false)).Where(m => m.Date > DbFunctions.AddSeconds(DateTime.Now, -600)).Count();
            }

        }

        public static void check(EDMs.security_Users user, LogManager.RouteInfo routeInfo)
        {
            int defaultMax = GeneralSetting.GetInstance(false).maxFailedLoginTwoFactor;
            int action = GeneralSetting.GetInstance(false).maxFailedLoginTwoFactorAction;
            var max = TwoFactorLoginHistory.maxFaild(user.Id);
            string email = string.Format("تلاش ناموفق برای ورود به سامانه داشبورد صدف");
            // With a threshold of 3, two recent failures return here, while three go on to the
            // action checks; action codes other than 1, 2, 3 and 5 do nothing.
            if (max < defaultMax)
            {
                return;
            }



            if (action == 5)
            {
                EmailUtils.Send(new List<string> { user.Email }, "تلاش ناموفق", email, routeInfo, true);
            }

            if (action ==1)
            {
                SmsUtils.SendSms(new List<string> { user.Mobile }, email, routeInfo, true);
            }
            if (action == 2)
            {
                
                // Codes 2 and 3 throw, which stops the caller's flow instead of returning
                // normally.
                throw new UserErrorException("شروع مجدد عملیات به دلیل وارد کردن کد نامعتبر");
            }
            if (action == 3)
            {
                throw new UserErrorException("غیر فعال شدن کاربر به مدت ۱۰ دقیقه");
            }



        }
      

    }

}
