/*
 * Saves a chart's alert definitions as database rows with scheduled jobs, and renders alert
 * results as text or as HTML list items. SaveSchedule reads the alerts out of the chart's JSON
 * detail, updates or creates one alert row per entry, recreates each entry's job through
 * JobManager, writes the row Ids back into the JSON, and deletes the rows and jobs of alerts that
 * are no longer listed. AlertResultRow and AlertRow fill templates in which @{k} stands for the
 * name, @{m} for the label and @{n} for the number. A form such as @{k:a:b} takes the substring
 * that starts at a and has length b. AlertIfRow renders one condition as a sentence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BLL.Process.Alert
{
    public class AlertManager
    {
        /// <summary>
        /// chartDetail must be JSON with chartProp.alerts as an array of objects, each holding a
        /// schedule and an optional Id. If either key is missing, the method returns before
        /// touching any alert rows or jobs.
        /// </summary>
        public static void SaveSchedule(int chartId, string chartDetail, string curlPath, string link,string type)
        {
            var db = new EDMs.DashboardAppDataEntities();
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var data = (Dictionary<string, dynamic>)serializer.DeserializeObject(chartDetail);
            if (!data.ContainsKey("chartProp")) return;

            //remove existance alert
            var dict = (Dictionary<string, dynamic>)data["chartProp"];
            if (!dict.ContainsKey("alerts"))
                return;
            // Starts with every alert Id this chart has in the database. Ids that reappear in the
            // payload are struck off, and whatever is left at the end gets deleted.
            List<int> alertForRemove = db.tbl_Alerts.Where(m => m.ChartId == chartId).Select(m=>m.Id).ToList();
            var alerts = dict["alerts"] as object[];
            // Each m is the same dictionary object held inside data, so the Id written into m
            // below is included when data is serialized into chart.Detail.
            foreach (Dictionary<string, dynamic> m in alerts)
            {
                EDMs.tbl_Alerts alertObj = null;
                if (m.ContainsKey("Id"))
                {
                    int id = (int)m["Id"];
                    // An Id that is zero or negative, or that no longer matches a row, is handled
                    // as a new alert.
                    if (id > 0)
                    {
                        alertObj = db.tbl_Alerts.Find(id);
                        alertForRemove.Remove(id);
						
						if (alertObj != null)
                        {
                            // The existing job is dropped here because a fresh job is created for
                            // this alert further down.
                            JobManager.DropJobByGuid(alertObj.JobId);
                        }
                    }
                }
                if (alertObj == null)
                {
                    alertObj = new EDMs.tbl_Alerts();
                    alertObj.ChartId = chartId;
                    alertObj.Detail = "";
                    alertObj.JobId = Guid.NewGuid();
                    db.tbl_Alerts.Add(alertObj);
                    // Saving at this point assigns the new row its Id, which the job name and the
                    // link query string below both need.
                    db.SaveChanges();
                }
                //create Job for alert

                var schedule = serializer.Deserialize<JobManager.ScheduleInfo>(serializer.Serialize(m["schedule"]));
				
				// A monthly schedule is turned into a single run at the next matching day of the
				// month.
				if (schedule.occure == "monthly")
                {
                    schedule.occure = "once";
                    // dailyFrequencyAtHour is read as HHmm, so "0930" gives hour 9 and minute 30.
                    int hour = int.Parse(schedule.dailyFrequencyAtHour.Substring(0, 2));
                    int minute = int.Parse(schedule.dailyFrequencyAtHour.Substring(2, 2));
                    var date = new MD.PersianDateTime.PersianDateTime(DateTime.Now);
                    // Moves today's Persian date to monthlyDayOf within the current month. For
                    // example, the 5th with monthlyDayOf 20 adds 15 days.
                    date = date.AddDays(schedule.monthlyDayOf - date.Day);
                    date = date.SetTime(hour, minute, 0, 0);
                    // If that moment has already passed, the run moves forward by monthlyRecurs
                    // months.
                    if (date.ToDateTime() < DateTime.Now)
                    {
                        date = date.AddMonths(schedule.monthlyRecurs);
                    }

                    schedule.oneTimeDateTime = date.ToDateTime();
                    
						Guid jobId = JobManager.Createjob("SolmerioAlert_" + alertObj.Id + "_chart_" + chartId, schedule, curlPath, link + "?chartId=" + chartId + "&alertId=" + alertObj.Id);
                    alertObj.JobId = jobId;
					
					}
                else
                {
                    Guid jobId = JobManager.Createjob("SolmerioAlert_" + alertObj.Id + "_chart_" + chartId, schedule, curlPath, link + "?chartId=" + chartId + "&alertId=" + alertObj.Id);
                    alertObj.JobId = jobId;
					
					
                }
                if (m.ContainsKey("Id"))
                    m.Remove("Id");
				
                // The Id is written back into the alert object so the saved chart JSON points at
                // this row from now on.
                m.Add("Id", alertObj.Id);
                alertObj.Detail = serializer.Serialize(m);
                db.SaveChanges();
            }

            var chart = db.tbl_Charts.Find(chartId);
            //remove non existance alert
            chart.Detail = serializer.Serialize(data);

            // Rows still in alertForRemove were not in the payload, so their jobs are dropped
            // before the rows are deleted.
            var removeAlertList = db.tbl_Alerts.Where(m => alertForRemove.Contains(m.Id)).ToList();
            removeAlertList.ForEach(m =>
            {
                JobManager.DropJobByGuid(m.JobId);
            });
            db.tbl_Alerts.RemoveRange(removeAlertList);
            db.SaveChanges();

        }
    }

    public class SeriesSettings
    {
        public string formatString { get; set; }
        public string name { get; set; }
    }
    public class AlertResultRow
    {
        /// <summary>
        /// Name is joined with ", " to fill the @{k} slot, and Labels[i] pairs with Data[i] and
        /// props[i] by index.
        /// </summary>
        public List<string> Name { get; set; }
        public List<string> Labels { get; set; }
        public List<string> Data { get; set; }
        public List<SeriesSettings> props { get; set; }
       
        //@{k:2:4}@{n}@{m} 
        public string ToString(string format)
        {
            //ignor \] and \[ in execute for support in regular expression
            format=format.Replace("\\[", "!@#KVFVUERVNRWASE").Replace("\\]", "!@#KVFVUERVNRWASE2");
            //split string emthapo 
            format = format.Trim().TrimStart('[').TrimEnd(']');
            // Escaped brackets are swapped for marker text so that splitting on "][" leaves them
            // alone, then restored in each part. "[A][B][C]" gives the parts A, B and C.
            var formuls = format.Split(new string[] { "][" }, StringSplitOptions.None).Select(m => m.Replace("!@#KVFVUERVNRWASE2", "\\]").Replace("!@#KVFVUERVNRWASE", "\\[")).ToArray();
            string split = ", ", name = "@{k} :: ", values = "@{m}: @{n}";
            // Fewer than three parts leaves the default templates in use.
            if (formuls.Length >= 3)
            {
                name = formuls[0];
                split = formuls[1];
                values= formuls[2];
            }
            name = name.Replace("\\n", "\n");
            split = split.Replace("\\n", "\n");
            values = values.Replace("\\n", "\n");

            // For example, a name template "@{k:2:4}" makes substring return [2, 4], so the joined
            // name is cut with Substring(2, 4).
            int[] KreplaceParam = substring(name, "k");
            int[] measureSub = substring(values, "m");

            name = System.Text.RegularExpressions.Regex.Replace(name, "@{k(:\\d+:\\d+)?}", "{0}");
            values = System.Text.RegularExpressions.Regex.Replace(values, "@{m(:\\d+:\\d+)?}", "{0}");
            values = values.Replace("@{n}", "{1:#,#.##}");
            if (Labels != null && Data != null)
            {
                var d = Data.Select((m,i) =>{
                    var _value = values;

                    // Number formats in the style of ",.2f" are mapped to a .NET pattern. The
                    // comma adds "#,#", the digits after the dot set the decimal places, and "%"
                    // is appended. For example, ",.2f" gives "#,#0.00" and ".1%" gives "0.0%".
                    // props must have an entry for each Data index.
                    var _format = props[i]?.formatString ?? ",.2f";
                    bool hasComma = System.Text.RegularExpressions.Regex.IsMatch(_format, ".*,.*");
                    bool hasPercent= System.Text.RegularExpressions.Regex.IsMatch(_format, ".*%.*");
                    var numberOfHasG= int.Parse("0" + System.Text.RegularExpressions.Regex.Match(_format, ".*\\.(\\d*)").Groups[1].Value);

                    var nf = "";
                    if (hasComma)
                        nf += "#,#";
                    if (numberOfHasG > 0)
                        nf += "0.";
                    for (int k = 0; k < numberOfHasG; k++)
                        nf += "0";
                    if (hasPercent)
                        nf += "%";

                    var mString = m?.Trim();
                    // Blank values count as zero, and null is treated the same way at the parse
                    // below.
                    if (mString == "")
                        mString = "0";

                    decimal number;
                    bool isValid = decimal.TryParse(mString??"0", out number);
                    // This rewrites the pattern inside "{1:#,#.##}". A value that does not parse
                    // gets an empty pattern and is printed as the raw string.
                    _value = _value.Replace("#,#.##", isValid ? nf : "");
                    if (isValid)
                    return string.Format(_value, measureSub == null || (measureSub[0] + measureSub[1]) > Labels[i].Length ? Labels[i] : Labels[i].Substring(measureSub[0], measureSub[1]), number);
                    else
                        return string.Format(_value, measureSub == null || (measureSub[0] + measureSub[1]) > Labels[i].Length ? Labels[i] : Labels[i].Substring(measureSub[0], measureSub[1]), mString);
                    }).ToList();
                // The line for each data point is joined with the split template. The name
                // template is formatted once and put in front. A substring range that runs past
                // the end of the text falls back to the whole text.
                var vals = string.Join(split, d);
                var nameString = string.Join(", ", Name);
                return string.Format(name, KreplaceParam == null || (KreplaceParam[0] + KreplaceParam[1]) > nameString.Length ? nameString : nameString.Substring(KreplaceParam[0], KreplaceParam[1])) + vals;
            }
            return "";
        }
        /// <summary>
        /// Returns [start, length] from the first @{p:start:length} in format, or null if there is
        /// none. Singleline lets the ".*" on both sides span line breaks in multi-line templates.
        /// </summary>
        public int[] substring(string format, string p)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(format, "@{" + p + ":\\d+:\\d+}"))
            {
                var rep = System.Text.RegularExpressions.Regex.Replace(format, ".*@{"+ p + ":(\\d+:\\d+)}.*", "$1", System.Text.RegularExpressions.RegexOptions.Singleline).Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                return rep.Select(m => int.Parse(m)).ToArray();
            }
            else
            {
                return null;
            }
        }
    }
    public class AlertRow
    {
        public List<AlertIfRow> ifRow { get; set; }
        public List<Tuple<string, string, string>> validData { get; set; }
        public List<AlertResultRow> validDataTwo { get; set; }


        public int[] substring(string format, string p)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(format, "@{" + p + ":\\d+:\\d+}"))
            {
                // Without Singleline, ".*" does not cross line breaks.
                var rep = System.Text.RegularExpressions.Regex.Replace(format, ".*@{" + p + ":(\\d+:\\d+)}.*", "$1").Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                return rep.Select(m => int.Parse(m)).ToArray();
            }
            else
            {
                return null;
            }
        }

        public string ToString(string format)
        {
            // A null ifRow yields an empty string even when validData has rows.
            if (ifRow == null)
                return "";
            var KreplaceParam = substring(format, "k");
            var MreplaceParam = substring(format, "m");
            format = System.Text.RegularExpressions.Regex.Replace(format, "@{k(:\\d+:\\d+)?}", "{0}");
            format = System.Text.RegularExpressions.Regex.Replace(format, "@{m(:\\d+:\\d+)?}", "{0}");
            format = format.Replace("@{n}", "{1:#,#.##}");

            string res = "";
            // Each tuple fills slot 0 with Item1, cut when a k range fits within its length, slot
            // 1 with Item2 parsed as a decimal, and slot 2 with Item3. Item2 must parse, or
            // decimal.Parse throws.
            if (validData != null)
                res = string.Join("\n", validData.Select(m => string.Format(format,
                    KreplaceParam != null && m.Item1.Length >= (KreplaceParam[0] + KreplaceParam[1]) ? m.Item1.Substring(KreplaceParam[0], KreplaceParam[1]) : m.Item1,
                    decimal.Parse(m.Item2),
                    m.Item3)));
            return res;
        }

        /// <summary>
        /// Same tuple layout as ToString, but only @{k} ranges are read, each row is wrapped in an
        /// li element, and @{m} maps to Item3.
        /// </summary>
        public string ToHtmlString(string format)
        {
            if (ifRow == null)
                return "";
            bool isSubString = false;
            int[] replaceParam = null;
            if (System.Text.RegularExpressions.Regex.IsMatch(format, "@{k:\\d+:\\d+}"))
            {
                isSubString = true;
                var indexs = System.Text.RegularExpressions.Regex.Replace(format, ".*@{k:(\\d+:\\d+)}.*", "$1");
                replaceParam = indexs.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries).Select(m => int.Parse(m))
                    .ToArray();
                format = System.Text.RegularExpressions.Regex.Replace(format, "@{k:\\d+:\\d+}", "@{k}");
            }
            // The placeholders become composite-format slots in this order: name in slot 0, number
            // in slot 1 with group separators and up to two decimals, and Item3 in slot 2.
            format = format.Replace("@{k}", "{0}").Replace("@{n}", "{1:#,#.##}").Replace("@{m}", "{2}");
            string res = "";
            if (validData != null)
                res = string.Join("\n", 
                    validData.Select(m=>string.Format("<li>" + format + "</li>", 
                    isSubString && m.Item1.Length >= (replaceParam[0] + replaceParam[1]) ? m.Item1.Substring(replaceParam[0], replaceParam[1]):m.Item1,
                    decimal.Parse(m.Item2),
                    m.Item3)));
            return res;
        }

    }
    public class AlertIfRow
    {
        /// <summary>
        /// The condition text is chosen by operand, which starts at 1.
        /// </summary>
        private string[] map = new string[]{
                "برابر باشد با",
                "برابر نباشد با",
                "بزرگتر باشد از",
                "بزرگتر يا مساوي باشد از",
                "کوچکتر باشد از",
                "کوچکتر يا مساوي باشد از",
                "شامل",
                "نباشد شامل"
            };
        public string firstField { get; set; }
        /// <summary>
        /// Indexes map as operand - 1, so only the values 1 through 8 are valid. Any other value
        /// makes ToString throw.
        /// </summary>
        public int operand { get; set; }
        public bool secondFieldIsText { get; set; }
        public string secondFieldInput { get; set; }
        public string secondFieldSelect { get; set; }


        public override string ToString()
        {
            // The right-hand side is the typed input when secondFieldIsText is true, and the
            // selected value otherwise.
            return String.Format("{0} {1} {2}", firstField,  map[operand - 1],  (secondFieldIsText ? secondFieldInput : secondFieldSelect));
        }
    }
}
