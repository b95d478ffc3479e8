/*
 * Tracks whether a user's identity and mobile number have been verified, storing the results as an
 * AuthenticationModel inside the user's encoded Detail column. AuthenticateUser runs name and
 * mobile verification and saves their states, then calls CheckState, which turns those states into
 * account changes and alerts. CheckMobileOwnership later promotes or demotes the account from the
 * stored result. AlertTaskSchedule registers a daily Windows scheduled task that calls the alert
 * endpoint. Every entry point returns at once when the userVerification setting is off.
 */
using BLL.Log;
using BLL.Process;
using BLL.Process.Alert;
using EDMs;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static BLL.Process.Alert.JobManager;

namespace BLL.Security
{
    public class Authentication
    {
        /// <summary>
        /// Verification state kept per user: StateName and StateMobile each hold STATE_INITIAL,
        /// STATE_ERROR or STATE_OK, and FirstAlertDate records when the first mobile-ownership
        /// alert went out.
        /// </summary>
        public class AuthenticationModel
        {
            public static readonly int STATE_INITIAL = 0;
            public static readonly int STATE_ERROR = 1;
            public static readonly int STATE_OK = 2;
            public NameVerification.Info NameVerification { get; set; }
            public MobileVerification.Info MobileVerification { get; set; }
            public bool IsAuthenticate { get; set; }
            public DateTime? FirstAlertDate { get; set; }
            public int StateName { get; set; }
            public int StateMobile { get; set; }


            public bool IsAlive()
            {
                // An isLive value of zero in the name-verification result counts as a living
                // person.
                return NameVerification.isLive == 0;
            }

            public void sendAlert(security_Users user, string title, string body, LogManager.RouteInfo routeInfo)
            {
                // Runs in the background and returns at once. The AuthenticationAlertType setting
                // chooses email or SMS, any other value sends nothing, and exceptions inside the
                // task are discarded so a failed alert never reaches the caller.
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    try
                    {
                        string method = CommonUtils.AppSettings.AuthenticationAlertType();
                        if (method == "email")
                        {
                            EmailUtils.Send(new List<string>() { user.Email }, title, body, routeInfo, true);
                        }
                        if (method == "sms")
                        {
                            SmsUtils.SendSms(new List<string>() { user.Mobile }, body);
                        }
                    }
                    catch (Exception) { }
                });
            }

            public bool IsPhoneOwner()
            {
                // A missing MobileVerification counts as response -1, so ownership holds only when
                // the state is OK and the response code is 200.
                if (StateMobile != STATE_OK || (MobileVerification?.response ?? -1) != 200)
                {
                    return false;
                }
                return true;
            }


            public bool IsNameAuthenticated()
            {
                if (StateName != STATE_OK)
                {
                    return false;
                }
                return true;
            }


            public int remineDaysOfMobileCorrection()
            {
                // Gives whole days left in the ten-day window that starts at FirstAlertDate,
                // rounded down. If the first alert was 3 days 6 hours ago, 6 days 18 hours remain
                // and the result is 6; half a day past the window it is -1. With no FirstAlertDate
                // it returns 0, which CheckMobileOwnership does not treat as expired.
                var alertDate = FirstAlertDate?.AddDays(10);
                if (alertDate.HasValue)
                {
                    var now = DateTime.Now;
                    var remain = alertDate - now;
                    return (int)Math.Floor(remain.Value.TotalDays);
                }
                return 0;
            }
        }



        /// <summary>
        /// سعی در تشخیص مالکیت شماره با احراز هویت و استعلام 
        /// هویت از احراز و شماره از استعلام
        /// </summary>
        public static void AuthenticateUser(int userId, LogManager.RouteInfo routeInfo)
        {
            if (!CommonUtils.AppSettings.userVerification())
            {
                return;
            }
            using (var db = new DashboardAppDataEntities())
            {
                var dbUser = db.security_Users.Find(userId);
                var user = Users.UsersDetail.Decode(dbUser.Detail);
                // A fresh model resets both states to INITIAL and also clears FirstAlertDate once
                // saved below, so the ten-day window restarts from the next failed mobile check.
                user.Authentication = new AuthenticationModel()
                {
                    StateName = AuthenticationModel.STATE_INITIAL,
                    StateMobile = AuthenticationModel.STATE_INITIAL
                };
                db.SaveChanges();
                // Name verification is looked up by username and counts as OK only when it returns
                // a non-empty national code.
                var info = NameVerification.Verify(dbUser.Username, routeInfo);
                user.Authentication.NameVerification = info;
                if (info != null && !string.IsNullOrEmpty(info.NationalCode))
                {
                    user.Authentication.StateName = AuthenticationModel.STATE_OK;
                }
                else
                {
                    user.Authentication.StateName = AuthenticationModel.STATE_ERROR;
                }
                // Ownership is checked for the stored mobile number together with the username;
                // only a response code of 200 counts as OK.
                var mobileInfo = MobileVerification.Verify(dbUser.Mobile, dbUser.Username, routeInfo);
                user.Authentication.MobileVerification = mobileInfo;
                if (mobileInfo != null && mobileInfo.response == 200)
                {
                    user.Authentication.StateMobile = AuthenticationModel.STATE_OK;
                }
                else
                {
                    user.Authentication.StateMobile = AuthenticationModel.STATE_ERROR;
                }
                // The model must be encoded back into Detail and saved before CheckState runs,
                // because CheckState opens its own context and reloads the user from the database.
                dbUser.Detail = user.Encode();
                db.SaveChanges();
                CheckState(userId, routeInfo);
            }
        }

        /// <summary>
        /// Applies the stored states. It copies the verified first and last name onto the user, and
        /// it deactivates the user and sends an alert when the person is not reported alive. It
        /// also alerts when mobile ownership failed, and it sets IsAuthenticate only when both
        /// checks pass.
        /// </summary>
        public static void CheckState(int userId, LogManager.RouteInfo routeInfo)
        {
            if (!CommonUtils.AppSettings.userVerification())
            {
                return;
            }
            using (var db = new DashboardAppDataEntities())
            {
                var dbUser = db.security_Users.Find(userId);
                var user = Users.UsersDetail.Decode(dbUser.Detail);
                var passName = true;
                var passMobile = true;
                if (user.Authentication.StateName == AuthenticationModel.STATE_OK)
                {
                    dbUser.FirstName = user.Authentication.NameVerification.Name;
                    dbUser.LastName = user.Authentication.NameVerification.Family;
                    if (!user.Authentication.IsAlive())
                    {
                        dbUser.State = Users.State_Inactive;
                        user.Authentication.sendAlert(dbUser, "احراز هویت", "به دلیل نتیجه استعلام حساب کاربری شما غیرفعال شده است", routeInfo);
                        passName = false;
                    }
                }
                else
                {
                    passName = false;
                }
                if (!user.Authentication.IsPhoneOwner())
                {
                    user.Authentication.sendAlert(dbUser, "احراز هویت", "مالکیت شماره موبایل وارد شده مربوط به شما نیست. شما ۱۰ روز فرصت دارید تا شماره موبایلی که متعلق به خود شما باشد را به سامانه معرفی نمایید.", routeInfo);
                    // The alert repeats on every run, but FirstAlertDate is set only on the first
                    // failure, so the ten-day deadline that the message mentions stays fixed.
                    if (!user.Authentication.FirstAlertDate.HasValue)
                    {
                        user.Authentication.FirstAlertDate = DateTime.Now;
                    }
                    passMobile = false;
                }
                user.Authentication.IsAuthenticate = passMobile & passName;
                dbUser.Detail = user.Encode();
                db.SaveChanges();
            }
        }


        /// <summary>
        /// Reads the state from the passed user's Detail but reloads the row by Id before writing.
        /// An authenticated user in State_JustProfile is raised to State_Active. An unauthenticated
        /// user whose phone check failed and whose ten-day window has run out is set to
        /// State_JustProfile. A user with no Authentication data is left as is.
        /// </summary>
        public static void CheckMobileOwnership(security_Users user)
        {
            if (!CommonUtils.AppSettings.userVerification())
            {
                return;
            }
            var model = Users.UsersDetail.Decode(user.Detail);
            if (model.Authentication?.IsAuthenticate ?? false)
            {
                using (var db = new DashboardAppDataEntities())
                {
                    var dbUser = db.security_Users.Find(user.Id);
                    if (dbUser.State == Users.State_JustProfile)
                    {
                        dbUser.State = Users.State_Active;
                    }
                    db.SaveChanges();
                }
            }
            else
            {
                if (model.Authentication != null && !model.Authentication.IsPhoneOwner() && model.Authentication.remineDaysOfMobileCorrection() < 0)
                {
                    using (var db = new DashboardAppDataEntities())
                    {
                        var dbUser = db.security_Users.Find(user.Id);
                        dbUser.State = Users.State_JustProfile;
                        db.SaveChanges();
                    }
                }
            }
        }


        public static void AlertTaskSchedule()
        {
            if (!CommonUtils.AppSettings.userVerification())
            {
                return;
            }
            var taskName = "Solmerio_Authentication_Alert";
            using (TaskService taskService = new TaskService())
            {
                // Any existing task with this name is deleted first and an exception from the
                // delete is ignored, so each call recreates the task with the current schedule.
                try
                {
                    taskService.RootFolder.DeleteTask(taskName);
                }
                catch (Exception) { }
            }

            ScheduleInfo scheduleInfo = new ScheduleInfo()
            {
                occure = "daily",
                dailyFrequency = "once",
                dailyFrequencyAtHour = "1000",
                dailyRecurs = 1
            };
            // The task runs curl from the server's curl folder against the local alert endpoint,
            // so the daily alert work itself happens in the web application when that request
            // arrives.
            var path = StaticSettings.ServerRootPath + @"curl\curl.exe";
            JobManager.createTaskScheduler(taskName, scheduleInfo, path, CommonUtils.AppSettings.getLocalUrl() + "/api/authenticationAlert/exec");
        }
    }
}
