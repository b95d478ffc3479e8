/*
 * Schedules, and later removes, jobs that run an executable with the `-k` flag and a quoted link,
 * using either Windows Task Scheduler or SQL Server Agent. The `ScheduleType` app setting picks
 * the backend on every call: `"win"` selects Task Scheduler, and any other value, or no value,
 * selects SQL Server Agent through SMO. `Createjob` turns a `ScheduleInfo` into a backend schedule
 * and returns a Guid, and `DropJobByGuid` accepts that Guid. The other drop methods find jobs by
 * name pattern or by text in the command. Creation and removal must run under the same setting, or
 * the removal looks in the wrong backend.
 */
using EDMs;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo.Agent;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Configuration;
using System.Linq;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using BLL.Log;

namespace BLL.Process.Alert
{
    public class JobManager
    {
        /// <summary>
        /// Schedule form values. `occure` is compared with `"daily"`, `"weekly"`, `"monthly"` or
        /// `"once"`. `dailyFrequency` is `"once"` or `"recur"`. Clock fields are four-digit
        /// `"HHmm"` strings.
        /// </summary>
        public class ScheduleInfo
        {
            public string occure { get; set; }
            public int? dailyRecurs { get; set; }
            public int? weeklyRecurs { get; set; }
            public bool weeklySat { get; set; }
            public bool weeklySun { get; set; }
            public bool weeklyMon { get; set; }
            public bool weeklyTus { get; set; }
            public bool weeklyWen { get; set; }
            public bool weeklyThu { get; set; }
            public bool weeklyFri { get; set; }
            public int monthlyDayOf { get; set; }
            public int monthlyRecurs { get; set; }

            /// <summary>
            /// Createjob treats any value other than `"once"` as recurring within the day. The
            /// other two readers of this field only act on `"once"` or `"recur"`.
            /// </summary>
            public string dailyFrequency { get; set; }
            public string dailyFrequencyAtHour { get; set; }

            public int dailyFrequencyRecur { get; set; }
            /// <summary>
            /// Compared with `"hour"` and `"minute"`; any other value, including null, is read as
            /// seconds.
            /// </summary>
            public string dailyFrequencyRecurType { get; set; }
            public string dailyFrequencyStart { get; set; }
            public string dailyFrequencyStop { get; set; }

            public DateTime? oneTimeDateTime { get; set; }

            public Guid jobGuid { get; set; }

            /// <summary>
            /// Inserts a colon after the first two characters, so `"0930"` becomes `"09:30"`. Null
            /// becomes an empty string, and Substring then throws for any input shorter than two
            /// characters.
            /// </summary>
            private static string formatClock(string o)
            {
                var t = (o??"");
                return t.Substring(0, 2) + ":" + t.Substring(2);
            }
            /// <summary>
            /// Builds a Persian summary from pieces joined in order. Each piece is empty unless
            /// `occure` or `dailyFrequency` matches it. A recurrence count of 1 or null is left
            /// out, so daily with dailyRecurs 2 and a `"0930"` once-time yields the day count, then
            /// the at-hour phrase with `09:30`.
            /// </summary>
            public new string ToString()
            {
                var me = this;
                return
                        (me.occure != "daily" ? "" : ((me.dailyRecurs > 1 ? me.dailyRecurs.ToString() : "") + " روز ")) +
                        (me.occure != "weekly" ? "" : ((me.weeklyRecurs > 1 ? me.weeklyRecurs.ToString() : "") + " هفته  در ")) +
                        (me.occure != "weekly" ? "" : (me.weeklySat ? "شنبه، " : "")) +
                        (me.occure != "weekly" ? "" : (me.weeklySun ? "یک شنبه، " : "")) +
                        (me.occure != "weekly" ? "" : (me.weeklyMon ? "دو شنبه، " : "")) +
                        (me.occure != "weekly" ? "" : (me.weeklyTus ? "سه شنبه، " : "")) +
                        (me.occure != "weekly" ? "" : (me.weeklyWen ? "چهار شنبه، " : "")) +
                        (me.occure != "weekly" ? "" : (me.weeklyThu ? "پنج شنبه، " : "")) +
                        (me.occure != "weekly" ? "" : (me.weeklyFri ? "جمعه" : "")) +
                        (me.occure != "monthly" ? "" : ((me.monthlyRecurs <= 1 ? "" : me.monthlyRecurs.ToString()) + " ماه ")) +
                        (me.occure != "monthly" ? "" : (" روز " + me.monthlyDayOf.ToString())) +
                        (me.dailyFrequency == "once" ? (" راس ساعت " + formatClock(me.dailyFrequencyAtHour)) : "") +
                        (me.dailyFrequency != "recur" ? "" :
                        (
                            " هر " + me.dailyFrequencyRecur.ToString() +
                            (me.dailyFrequencyRecurType == "hour" ? "ساعت " : (me.dailyFrequencyRecurType == "minute" ? "دقیقه " : "ثانیه ")) +
                            "بین ساعت " +
                            (formatClock(me.dailyFrequencyStart) + " و " + formatClock(me.dailyFrequencyStop))
                         ));
            }
        }

        public static bool Regext { get;private set; }

        /// <summary>
        /// Wraps the value in double quotes and replaces embedded quotes with `%22` so the link
        /// stays a single argument; `a"b` becomes `"a%22b"`, and null becomes `""`.
        /// </summary>
        private static string quoteArgument(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "%22") + "\"";
        }


        public static string GetJobName()
        {
            return "";
        }
        /// <summary>
        /// A null Guid does nothing.
        /// </summary>
        public static void DropJobByGuid(Guid? guid)
        {
            if (!guid.HasValue)
                return;

            if ((System.Configuration.ConfigurationManager.AppSettings["ScheduleType"] ?? "sql").Equals("win"))
            {
                using (TaskService ts = new TaskService())
                {
                    // The pattern is not anchored, so any task whose name contains the Guid text
                    // is deleted. Createjob names tasks `JobName_Guid` in this mode. A failed
                    // delete is skipped and the loop moves on.
                    ts.AllTasks
                        .Where(m => System.Text.RegularExpressions.Regex.IsMatch(m.Name, ".*" + guid.ToString()))
                        .ToList()
                        .ForEach((Task m) =>
                        {
                            try
                            {
                                ts.RootFolder.DeleteTask(m.Name, true);
                            }
                            catch (Exception ee) { }
                        });
                }
            }
            else
            {
                // In Agent mode the Guid is the JobID that Createjob returned; a Guid with no
                // matching job is ignored.
                var job = JobManager.GetServer().JobServer.Jobs.ItemById(guid.Value);
                if (job != null) job.Drop();
            }

        }
        public static void DropAllDatasourceJobs(long datasourceId)
        {
            JobManager.DropAllDatasourceJobs(datasourceId + "");
        }
        /// <summary>
        /// Exceptions from either backend are swallowed, so a failure leaves the remaining jobs in
        /// place without telling the caller.
        /// </summary>
        public static void DropAllDatasourceJobs(string datasourceId)
        {
            try
            {
                if ((System.Configuration.ConfigurationManager.AppSettings["ScheduleType"] ?? "sql").Equals("win"))
                {
                    using (TaskService ts = new TaskService())
                    {
                        // Matches names that are exactly the refresh prefix plus the id,
                        // optionally followed by `_Partition_` and anything. For id `5`, names
                        // ending `_5` and `_5_Partition_2` match, but `_51` does not.
                        ts.AllTasks
                            .Where(m => System.Text.RegularExpressions.Regex.IsMatch(m.Name, "^SolmerioDatasourceRefresh_" + datasourceId + "(_Partition_.*)?$"))
                            .ToList()
                            .ForEach((Task m) =>
                            {
                                try
                                {
                                    ts.RootFolder.DeleteTask(m.Name, true);
                                }
                                catch (Exception ee) { }
                            });
                    }
                }
                else
                {
                    // Jobs are copied to a list before filtering so that dropping them does not
                    // change the collection being enumerated.
                    JobManager.GetServer().JobServer.Jobs.Cast<Job>()
                        .ToList()
                        .Where(m => System.Text.RegularExpressions.Regex.IsMatch(m.Name, "^SolmerioDatasourceRefresh_" + datasourceId + "(_Partition_.*)?$"))
                        .ToList()
                        .ForEach((Job ms) => { ms.Drop(); });
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Removes every job whose command text contains uniqeid. This is a plain substring test,
        /// so an id that is part of a longer id also matches.
        /// </summary>
        public static void DropJobs(string uniqeid)
        {
            try
            {
                if ((System.Configuration.ConfigurationManager.AppSettings["ScheduleType"] ?? "sql").Equals("win"))
                {
                    Debugger.LogString("###[DropJobs] call id=" + uniqeid);
                    using (TaskService ts = new TaskService())
                    {
                        ts.AllTasks
                            .Where(m => {
                                // Only the first action is examined, and only an exec action can
                                // match. Its Arguments hold the quoted link written by
                                // createTaskScheduler.
                                var ac = m.Definition.Actions.First();
                                if(ac is ExecAction){
                                    if (((ExecAction)ac).Arguments?.Contains(uniqeid) ?? false)
                                        return true;
                                }
                                return false;
                            })
                            .ToList()
                            .ForEach((Task m) =>
                            {
                                // Every task reaching this point passed the exec-action test, so
                                // the cast holds.
                                var act = (ExecAction)m.Definition.Actions.FirstOrDefault();
                                Debugger.LogString("###[DropJobs] task_name=" + m.Name + " id="+uniqeid+" arg=" + (act?.Arguments));
                            
                                try
                                {
                                    ts.RootFolder.DeleteTask(m.Name, true);
                                }
                                catch (Exception ex) {
                                    Debugger.LogString("###[DropJobs] task_name=" + m.Name + " id=" + uniqeid + " Exception=" + ex.Message + " ");
                                }
                            });

                    }
                }
                else
                {
                    // In Agent mode the command of the first job step is searched. Createjob puts
                    // the link there. A job whose steps cannot be read is treated as not matching.
                    JobManager.GetServer().JobServer.Jobs.Cast<Job>().ToList()
                        .Where(m =>
                        {
                            try
                            {
                                if (m.JobSteps.Count > 0)
                                {
                                    if (m.JobSteps[0].Command?.Contains(uniqeid)??false)
                                    {
                                        return true;
                                    }
                                }
                            }
                            catch (Exception ex) { }
                            return false;
                        })
                        .ToList()
                        .ForEach((Job ms) => { ms.Drop(); });
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Connects SMO to the data source named in the entity context's connection string. It uses
        /// SQL authentication with the user id and password from that string, not Windows
        /// authentication.
        /// </summary>
        public static Server GetServer()
        {
            var t = new DashboardAppDataEntities();
            var builder = new SqlConnectionStringBuilder(t.Database.Connection.ConnectionString);
            Server srv = new Server(builder.DataSource);
            srv.ConnectionContext.LoginSecure = false;
            srv.ConnectionContext.Login = builder.UserID;
            srv.ConnectionContext.Password = builder.Password;
            return srv;
        }

        /// <summary>
        /// Returns the Guid that DropJobByGuid takes. In `"win"` mode this is a fresh Guid built
        /// into the task name; otherwise it is the Agent JobID.
        /// </summary>
        public static Guid Createjob (
            string JobName,
            ScheduleInfo schedule,
            string curlPath,
            string link)
        {
            if ((System.Configuration.ConfigurationManager.AppSettings["ScheduleType"] ?? "sql").Equals("win"))
            {
                // A new Guid per call makes each task name unique, so repeated calls with one
                // JobName add tasks rather than replace one.
                var GUID = Guid.NewGuid();
                JobManager.createTaskScheduler(JobName + "_" + GUID.ToString(), schedule, curlPath, link);
                return GUID;

            }

            Job job;
            JobSchedule sched;

           var srv =GetServer();

            // Agent job names must be unique, so an existing job with this name is dropped
            // together with its schedules and steps before the new one is created.
            job = srv.JobServer.Jobs[JobName];
            if (job != null) // Remove job if it existed previously
                job.Drop();

            // The job must exist on the server before the schedule and step below can be created
            // under it.
            job = new Job(srv.JobServer, JobName);
            job.Create();




            sched = new JobSchedule(job, "Job Schedule");

            if (schedule.occure.Equals("daily"))
            {
                sched.FrequencyTypes = FrequencyTypes.Daily;
                sched.FrequencyInterval = schedule.dailyRecurs ?? 1;
            }

            if (schedule.occure.Equals("weekly"))
            {
                sched.FrequencyTypes = FrequencyTypes.Weekly;
                sched.FrequencyRecurrenceFactor = schedule.weeklyRecurs ?? 1;
                // Agent weekly day bitmask: Sunday 1, Monday 2, Tuesday 4, Wednesday 8, Thursday
                // 16, Friday 32, Saturday 64. Saturday plus Monday gives 66.
                sched.FrequencyInterval =
                       (schedule.weeklySat ? 64 : 0)
                    + (schedule.weeklySun ? 1 : 0)
                    + (schedule.weeklyMon ? 2 : 0)
                    + (schedule.weeklyTus ? 4 : 0)
                    + (schedule.weeklyWen ? 8 : 0)
                    + (schedule.weeklyThu ? 16 : 0)
                    + (schedule.weeklyFri ? 32 : 0);
            }

            if (schedule.occure.Equals("monthly"))
            {
                sched.FrequencyTypes = FrequencyTypes.Monthly;
                // For monthly schedules, the recurrence factor is the month interval and
                // FrequencyInterval is the day of the month.
                sched.FrequencyRecurrenceFactor = schedule.monthlyRecurs;

                sched.FrequencyInterval = schedule.monthlyDayOf;
            }

            if (schedule.occure.Equals("once"))
            {

                sched.FrequencyTypes = FrequencyTypes.OneTime;
                // A one-time job runs on this date; the time of day comes from the daily-frequency
                // block below.
                sched.ActiveStartDate = schedule.oneTimeDateTime ?? DateTime.MinValue;
            }


            if (schedule.dailyFrequency.Equals("once"))
            {
                sched.FrequencySubDayTypes = FrequencySubDayTypes.Once;

                // `"HHmm"` is split into hours and minutes, so `"0930"` gives 9:30. Input that is
                // shorter or not numeric throws here, after the job has already been created.
                int hour = int.Parse(schedule.dailyFrequencyAtHour.Substring(0, 2));
                int min = int.Parse(schedule.dailyFrequencyAtHour.Substring(2, 2));

                sched.ActiveStartTimeOfDay = TimeSpan.FromHours(hour) + TimeSpan.FromMinutes(min);

            }
            else
            {
                // Recurring within the day: runs every FrequencySubDayInterval units between the
                // start and stop times.
                sched.FrequencySubDayTypes =
                    (schedule.dailyFrequencyRecurType.Equals("hour") ? FrequencySubDayTypes.Hour : (
                        schedule.dailyFrequencyRecurType.Equals("minute") ? FrequencySubDayTypes.Minute : FrequencySubDayTypes.Second
                        )
                     );
                sched.FrequencySubDayInterval = schedule.dailyFrequencyRecur;

                int s_hour = int.Parse(schedule.dailyFrequencyStart.Substring(0, 2));
                int s_min = int.Parse(schedule.dailyFrequencyStart.Substring(2, 2));

                sched.ActiveStartTimeOfDay = TimeSpan.FromHours(s_hour) + TimeSpan.FromMinutes(s_min);

                int e_hour = int.Parse(schedule.dailyFrequencyStop.Substring(0, 2));
                int e_min = int.Parse(schedule.dailyFrequencyStop.Substring(2, 2));
                sched.ActiveEndTimeOfDay = TimeSpan.FromHours(e_hour) + TimeSpan.FromMinutes(e_min);
            }

            // Recurring schedules get a fixed start date in the past so they take effect at once.
            // A `"once"` schedule keeps the date set above.
            if (!schedule.occure.Equals("once"))
                sched.ActiveStartDate = new DateTime(2004, 1, 1);
            sched.Create();


            JobStep js = new JobStep(job, "Step_1");
            js.SubSystem = AgentSubSystem.CmdExec;
            // Builds the command as: the quoted executable path, then `-k`, then the quoted link.
            // DropJobs later searches this text for an id.
            js.Command = "\"" + curlPath + "\" -k " + quoteArgument(link);
            js.Create();

            // Targets the local server so Agent will run the job.
            job.ApplyToTargetServer("(local)");

            return job.JobID;
        }

       

        /// <summary>
        /// Task Scheduler counterpart of the Agent path in Createjob. It builds one trigger from
        /// `occure`, applies the daily frequency to it, and registers the task under jobName in the
        /// root folder, replacing any task of that name.
        /// </summary>
        public static void createTaskScheduler(
            string jobName,    
                                                ScheduleInfo schedule,
                                                string curlPath,
                                                string link)
        {
            using (TaskService ts = new TaskService())
            {


                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = "Solmerio Dashboard Refresh Datasource Task.";


                Microsoft.Win32.TaskScheduler.Trigger ts_trig = null;
                #region occure
                if (schedule.occure.Equals("daily"))
                {
                    // The short cast limits the day interval to the range of a short.
                    ts_trig = new DailyTrigger((short)(schedule.dailyRecurs ?? 1));
                }

                if (schedule.occure.Equals("weekly"))
                {
                    // The constructor needs a day, so Sunday is passed and then cleared below,
                    // leaving only the checked days.
                    ts_trig = new WeeklyTrigger(DaysOfTheWeek.Sunday, 1);

                    var _ts_trig = (WeeklyTrigger)ts_trig;
                    _ts_trig.DaysOfWeek = 0;
                    _ts_trig.WeeksInterval = (short)(schedule.weeklyRecurs ?? 1);
                    if (schedule.weeklySat) _ts_trig.DaysOfWeek |= DaysOfTheWeek.Saturday;
                    if (schedule.weeklySun) _ts_trig.DaysOfWeek |= DaysOfTheWeek.Sunday;
                    if (schedule.weeklyMon) _ts_trig.DaysOfWeek |= DaysOfTheWeek.Monday;
                    if (schedule.weeklyThu) _ts_trig.DaysOfWeek |= DaysOfTheWeek.Thursday;
                    if (schedule.weeklyTus) _ts_trig.DaysOfWeek |= DaysOfTheWeek.Tuesday;
                    if (schedule.weeklyWen) _ts_trig.DaysOfWeek |= DaysOfTheWeek.Wednesday;
                    if (schedule.weeklyFri) _ts_trig.DaysOfWeek |= DaysOfTheWeek.Friday;
                }

                if (schedule.occure.Equals("monthly"))
                {
                    // Fires on monthlyDayOf in every month unless the month mask is narrowed
                    // below.
                    ts_trig = new MonthlyTrigger(schedule.monthlyDayOf);

                    var _ts_trig = (MonthlyTrigger)ts_trig;
                    _ts_trig.MonthsOfYear = MonthsOfTheYear.AllMonths;
                    if (schedule.monthlyRecurs > 1)
                    {
                        // The trigger has no month interval: every monthlyRecurs-th month from this
                        // one is set, which repeats exactly when monthlyRecurs divides 12.
                        _ts_trig.MonthsOfYear = 0;
                        // Example: monthlyRecurs 3 in May gives a start index of 4 % 3 = 1. Bits
                        // 1, 4, 7 and 10 are set, which are February, May, August and November.
                        for (int month = (DateTime.Now.Month - 1) % schedule.monthlyRecurs; month < 12; month += schedule.monthlyRecurs)
                            _ts_trig.MonthsOfYear |= (MonthsOfTheYear)(1 << month);
                    }
                }

                if (schedule.occure.Equals("once"))
                {

                    // A one-time trigger fires at oneTimeDateTime. A null value falls back to
                    // DateTime.MinValue.
                    ts_trig = new TimeTrigger( 
                        (schedule.oneTimeDateTime ?? DateTime.MinValue));

                    var _ts_trig = (TimeTrigger)ts_trig;
                    _ts_trig.StartBoundary = (schedule.oneTimeDateTime ?? DateTime.MinValue);
                }
                #endregion

                #region dailyFrequency
                // The time of day comes from StartBoundary, set to today at the given hour. A
                // one-time trigger is excluded so its full date and time are kept.
                if (schedule.dailyFrequency.Equals("once") && !schedule.occure.Equals("once")  )
                {
                    
                    int hour = int.Parse(schedule.dailyFrequencyAtHour.Substring(0, 2));
                    int min = int.Parse(schedule.dailyFrequencyAtHour.Substring(2, 2));
                    DateTime stebo = DateTime.Now.Date + new TimeSpan(hour, min, 0);
                    ts_trig.StartBoundary = stebo;
                }
                else if (schedule.dailyFrequency.Equals("recur") && !schedule.occure.Equals("once"))
                {


                    // Start and stop are both placed on today's date, so the repetition window is
                    // their difference. `"0800"` to `"1700"` gives 9 hours.
                    int s_hour = int.Parse(schedule.dailyFrequencyStart.Substring(0, 2));
                    int s_min = int.Parse(schedule.dailyFrequencyStart.Substring(2, 2));
                    

                    int e_hour = int.Parse(schedule.dailyFrequencyStop.Substring(0, 2));
                    int e_min = int.Parse(schedule.dailyFrequencyStop.Substring(2, 2));

                    var st = (DateTime.Now.Date + new TimeSpan(s_hour, s_min, 0));
                    var en = (DateTime.Now.Date + new TimeSpan(e_hour, e_min, 0));
                    ts_trig.StartBoundary = st;
                    
                    ts_trig.Repetition.Duration = en - st;



                    // The unit follows dailyFrequencyRecurType, and any value other than hour or
                    // minute means seconds. With 30 minutes and the 9-hour window above, the task
                    // fires every 30 minutes from 08:00 to 17:00.
                    TimeSpan recurtime =
                        schedule.dailyFrequencyRecurType.Equals("hour") ? TimeSpan.FromHours(schedule.dailyFrequencyRecur) :
                         (schedule.dailyFrequencyRecurType.Equals("minute") ? TimeSpan.FromMinutes(schedule.dailyFrequencyRecur) :
                         TimeSpan.FromSeconds(schedule.dailyFrequencyRecur));

                    ts_trig.Repetition.Interval = recurtime;

                }
                #endregion



                td.Triggers.Add(ts_trig);
                // The arguments match the Agent command, so DropJobs can find the link in either
                // backend.
                td.Actions.Add(new ExecAction(curlPath, " -k " + quoteArgument(link), null));
                // S4U runs the task as the registering user whether or not that user is logged on,
                // without storing a password.
                td.Principal.LogonType = TaskLogonType.S4U;
                // The registered name is what DropJobByGuid and DropAllDatasourceJobs match
                // against.
                ts.RootFolder.RegisterTaskDefinition(jobName, td);


            }

        }
    }
}
