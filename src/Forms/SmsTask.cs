/*
 * Sends SMS and email notifications for form triggers. checkSmsTrigger collects the tasks of every
 * trigger whose type matches and passes SMS tasks to send and email tasks to sendEmail. Both build
 * a recipient list from role membership plus optional owner and editor users found by getUser,
 * fill @field-N placeholders via ReplaceParams, remove duplicates, and start delivery on a
 * background task without waiting for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BLL.Forms
{
    public class SmsTask
    {

        /// <summary>
        /// Returns null when the task is missing or is not an SMS task, otherwise "" once delivery
        /// has been queued, so the result does not show whether sending succeeded.
        /// </summary>
        public static string send(BLL.Forms.Model formModel, BLL.Forms.SolmerioTask task,Log.LogManager.RouteInfo routeInfo)
        {
            using (EDMs.DashboardAppDataEntities pm = new EDMs.DashboardAppDataEntities())
            {
                if (task == null)
                    return null;
                if (task.type != (int)SolmerioTask.TaskType.smsManager)//مدیریت پیام
                    return null;

                var FromModelControls = Tables.GetAllControls(formModel).ToList();

                var newBody = ReplaceParams(task.smsBody, FromModelControls);

                // Collects the Mobile of every user in every role listed in smsRoles.
                var mobiles = pm.security_Roles.Where(m => task.smsRoles.Contains(m.Id)).SelectMany(m => m.security_Users).Select(m => m.Mobile).ToList();
                if (task.sendOwner)
                {
                    // The owner is read from the form's system control named "Username".
                    var user = getUser("Username", FromModelControls);
                    mobiles.Add(user?.Mobile);
                }
                if (task.sendEditor)
                {
                    var user = getUser("UsernameEdit", FromModelControls);
                    mobiles.Add(user?.Mobile);
                }

               
                
                // A user reached through more than one role, or also as owner or editor, gets one
                // message.
                mobiles = mobiles.Distinct().ToList();

                // Delivery runs in the background, and exceptions raised while sending are caught
                // here and do not reach the caller.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        BLL.Process.SmsUtils.SendSms(mobiles, newBody, routeInfo);
                    }
                    catch (Exception ex)
                    {
                    }

                });




                return "";
            }
        }

        #region mali project

        public class Model
        {
            public Guid uuid { get; set; }
            public int rowId { get; set; }
            public int formId { get; set; }

        }


        /// <summary>
        /// Nothing is sent when serverModel or its triggers are null, because tasks is then null.
        /// SMS tasks are all handled before any email task.
        /// </summary>
        public static void checkSmsTrigger(EDMs.tbl_Forms form, BLL.Forms.Model serverModel, string username,int TriggerType, BLL.Log.LogManager.RouteInfo routeInfo)
        {
           
            var tasks = serverModel?.triggers?
                .Where(m => m.type == TriggerType)
                .SelectMany(m => m.tasks)
                .ToList();


                tasks?.Where(m => m.type == (int)SolmerioTask.TaskType.smsManager).ToList()
                .ForEach(m =>
                {
                    send(serverModel, m, routeInfo);
                });

                tasks?.Where(m => m.type == (int)SolmerioTask.TaskType.Email).ToList()
                .ForEach(m =>
                {
                    sendEmail(serverModel, m, routeInfo);
                });
            }

        /// <summary>
        /// Mirrors send but collects Email values, skipping empty role addresses, and also fills a
        /// subject.
        /// </summary>
        private static object sendEmail(BLL.Forms.Model formModel, SolmerioTask task, Log.LogManager.RouteInfo routeInfo)
        {
            using (EDMs.DashboardAppDataEntities pm = new EDMs.DashboardAppDataEntities())
            {
                if (task == null)
                    return null;
                if (task.type != (int)SolmerioTask.TaskType.Email)
                    return null;

                var FromModelControls = Tables.GetAllControls(formModel).ToList();

                var newBody = ReplaceParams(task.smsBody, FromModelControls);

                var subject = ReplaceParams(task.subject, FromModelControls);
                // An empty or missing subject is replaced with a fixed default subject.
                if (string.IsNullOrEmpty(subject))
                {
                    subject = "داشبورد مدیریت صـدف";
                }

                var mobiles = pm.security_Roles
                .Where(m => task.smsRoles.Contains(m.Id)).SelectMany(m => m.security_Users).Select(m => m.Email)
                .Where(m=>!string.IsNullOrEmpty(m)).ToList();
                
                if (task.sendOwner)
                {
                    // Unlike the SMS path, the owner falls back to routeInfo.username when the
                    // form has no "Username" value.
                    var user = getUser("Username", FromModelControls,routeInfo.username);
                    mobiles.Add(user?.Email);
                }
                if (task.sendEditor)
                {
                    var user = getUser("UsernameEdit", FromModelControls);
                    mobiles.Add(user?.Email);
                }



                mobiles = mobiles.Distinct().ToList();

                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        BLL.Process.EmailUtils.Send(mobiles, subject, newBody, routeInfo);
                    }
                    catch (Exception ex)
                    {
                    }

                });




                return "";
            }
        }

        /// <summary>
        /// Returns the user whose username is the value of the system control (systemType 1) named
        /// v. When that control or its value is missing, the user argument is used instead, and
        /// null comes back when both are null.
        /// </summary>
        private static EDMs.security_Users getUser(string v,List<Control> controls, string user = null)
        {
            var control = controls.FirstOrDefault(m => m.systemType == 1 && m.name == v)?.value;
            control = control == null ? user : control;
            if (control!=null)
            {
                    return BLL.Security.Users.getUserByUsername(control);
            }
            return null;
        }

        private static string ReplaceParams(string smsBody, List<Control> controls)
        {
            if (string.IsNullOrEmpty(smsBody))
                return smsBody;
            var regex = new System.Text.RegularExpressions.Regex("(?i)@(field-\\d+)");
            return regex.Replace(smsBody, m => {
                var field = FormModelHelper.FindControl(controls, m.Groups[1].Value);
                // An unknown field leaves its placeholder in the text.
                if (field == null)
                    return m.Value;
                // A "custom" format means the actual pattern is in customFormat.
                string format = field.format;
                if (format == "custom")
                    format = field.customFormat;

                if (!string.IsNullOrEmpty(format))
                {

                    int regexReplace = 0;
                    // Takes the N from a ".Nf" part of the format as the number of decimals. When
                    // the format has no such part, the whole format is left unchanged and usually
                    // fails to parse, giving 0.
                    int.TryParse(System.Text.RegularExpressions.Regex.Replace(format, @".*\.(\d+)f.*", "$1"), out regexReplace);
                    // A comma anywhere in the format turns on digit grouping.
                    bool isMatch = System.Text.RegularExpressions.Regex.IsMatch(format, ".*,.*");
                    bool isMatch2 = System.Text.RegularExpressions.Regex.IsMatch(format, ".*%.*");

                    string numberformat = "";
                    if (isMatch)
                    {
                        numberformat = "#,#";
                    }
                    else
                    {
                        numberformat = "#";
                    }

                    if (regexReplace > 0)
                    {
                        // For example, the format "#,#.2f" gives 2 decimals and grouping, so the
                        // pattern is "#,#.##" and the value 1234.5 becomes "1,234.5".
                        numberformat = numberformat + "." + "##########".Substring(0, regexReplace);
                    }
                    try
                    {
                        // A value that is not a decimal makes the parse fail, and the raw value is
                        // then used below.
                        return string.Format("{0:" + numberformat + "}", decimal.Parse(field.value));

                    }
                    catch (Exception ex)
                    {
                    }

                }

                return field.value;
            });

        }

        #endregion

    }
}
