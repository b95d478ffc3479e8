/*
 * Holds the request and response models for chart data, plus a helper that turns a global
 * variable's function descriptor into a SQL condition with named parameters.
 * ChartDataModel.setDefault maps zero or null fields to sentinel values, and it reloads the chart
 * row when a last-version pair is supplied. GlobalVariable.GetValueFromFunction reads
 * prop.Value[0] to choose a nested builder. Each builder returns a condition string and its
 * parameter pairs, with parameter names suffixed by prefix so that conditions built with different
 * prefixes do not clash. Dates are rendered in the Persian calendar, using a day/month/year
 * pattern taken from prop.Value[1].
 */
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web;
using BLL.Log;

namespace BLL.Process
{
    /// <summary>
    /// Request payload for a chart control; chartId and chartInPageId start at -1 and notEditMode
    /// at true, so omitted values arrive as those defaults rather than zero or false.
    /// </summary>
    public class UserControlModel
    {
        public int top { get; set; }
        public ChartInfo ChartInfo { get; set; }
        public string query { get; set; }
        public List<BLL.Security.UsersProperty> userVariable { get; set; }
        public List<Filter> otherFilters { get; set; }
        public List<UserControlFilter> userControlFilter { get; set; }
        public List<KeyValue> drillDown { get; set; }
        public int chartId { get; set; } = -1;
        public int chartInPageId { get; set; } = -1;
        public bool notEditMode { get; set; } = true;
    }

    /// <summary>
    /// Version number plus the id of the chart's last version; setDefault uses the two together to
    /// find a tbl_Charts row whose Version and LastVersionChartId both match.
    /// </summary>
    public class LastVersionInfo
    {
        public int version { get; set; }
        public int lastVersionChartId { get; set; }
    }

    public class Filter
    {
        public int chartInPageId { get; set; }
        public List<KeyValue> drillDown { get; set; }
    }

    public class EtcFilter
    {
        public string formula { get; set; }
        public int valueType { get; set; }
        public int form { get; set; }
        public string control { get; set; }
        public List<string> values { get; set; }
    }

    public class UserControlFilter
    {
        public int id { get; set; }
        public int datasourceId { get; set; }
        public int chartInPageId { get; set; }
        public List<string> values { get; set; }
        public List<string> valuesCaption { get; set; }
        public int variableType { get; set; }
        public string dimensionName { get; set; }
        public List<string> defaultValue { get; set; }
        public bool disableClear { get; set; }
        public bool useLocalVariable { get; set; }
        public string localVariableName { get; set; }
    }

    public class MapModel
    {
        public bool enable { get; set; }
        public string lat { get; set; }
        public string lng { get; set; }
        public int maxSymbol { get; set; }
        public int zoomLevel { get; set; }
        public MapBound bounds { get; set; }
    }

    /// <summary>
    /// Map rectangle given by its north-east and south-west corners.
    /// </summary>
    public class MapBound
    {
        public LatLng _northEast { get; set; }
        public LatLng _southWest { get; set; }
    }

    public class LatLng
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }

    /// <summary>
    /// Request and state for one chart data call; call setDefault before reading type, upLevel,
    /// chartId, ChartInPageId or _notEditMode, since those fields are normalized there.
    /// </summary>
    public class ChartDataModel
    {
        public MapModel mapModel { get; set; }
        public int rowCount { get; set; }
        public List<BLL.Security.UsersProperty> userVariable { get; set; }
        public List<Filter> otherFilters { get; set; }
        public List<UserControlFilter> userControlFilter { get; set; }
        public List<KeyValue> drillDown { get; set; }
        public ChartInfo ChartInfo { get; set; }
        public List<string> selectedItem { get; set; }
        public List<EtcFilter> etcFilters { get; set; }
        public bool isUp { get; set; }
        public int upLevel { get; set; }
        public int chartId { get; set; }
        public int ChartInPageId { get; set; }
        public TableInfo TableInfo { get; set; }
        public List<FilterHierarchyInfo> Filter { get; set; }
        public BLL.Process.DataProvider.ResultRow[] resultRows { get; set; }
        public BLL.Process.Session.FilterHierarchy filterHierarchy { get; set; }
        /// <summary>
        /// Non-nullable copy of notEditMode, filled only by setDefault.
        /// </summary>
        public bool _notEditMode { get; set; }
        public string type { get; set; }
        public string filterUsername { get; set; }
        public string variableUsername { get; set; }
        public LastVersionInfo lastVersionInfo { get; set; }
        public string detail { get; set; }
        public bool getQuery { get; set; }
        public List<BLL.Security.UsersProperty> globalFilters { get; set; }
        public bool fromCombo { get; set; }

        /// <summary>
        /// Normalizes unset values in place: a null type becomes "default", upLevel 0 becomes 1,
        /// and chartId or ChartInPageId of 0 becomes -1, matching the -1 defaults of
        /// UserControlModel; other values are left untouched.
        /// </summary>
        public void setDefault()
        {
            if (type == null)
                type = "default";

            // A null notEditMode counts as true.
            _notEditMode = notEditMode ?? true;

            if (upLevel == 0)
                upLevel = 1;
            if (chartId == 0)
                chartId = -1;
            if (ChartInPageId == 0)
                ChartInPageId = -1;

            // When a last-version pair is given, the matched row's Detail and Id overwrite detail
            // and chartId, replacing whatever chartId held after the sentinel step above; each
            // call opens its own data context.
            if (lastVersionInfo != null)
            {
                tbl_Charts chart = new DashboardAppDataEntities().tbl_Charts
                    .FirstOrDefault(m => m.Version == lastVersionInfo.version && m.LastVersionChartId == lastVersionInfo.lastVersionChartId);
                detail = chart.Detail;
                chartId = chart.Id;
            }
        }

        /// <summary>
        /// Nullable so that setDefault can treat a missing value as true; the initializer already
        /// sets true for new instances.
        /// </summary>
        public bool? notEditMode { get; set; } = true;
    }

    public class GlobalVariable
    {
        /// <summary>
        /// prop.Value[0] names the function and the later elements are its arguments, read by
        /// position in each builder. A null or empty list throws, and an unrecognized name returns
        /// null, so callers must handle a null condition. Only minData and maxData await anything
        /// and use chartInfo.
        /// </summary>
        public static async Task<BLL.Process.DataProvider.TableForm.Condition> GetValueFromFunction(
            BLL.Security.UsersProperty prop,
            string selectExpression,
            string prefix = "",
            LogManager.RouteInfo routeInfo = null,
            ChartInfo chartInfo = null)
        {
            if (prop.Value == null || prop.Value.Count == 0)
                throw new Exception("[GlobalVariable] Default Function Name Is Empty. ");

            // Names are compared case-sensitively, so "getdate" falls to the default branch.
            switch (prop.Value[0])
            {
                case "GetDate":
                    return new GetDate().GetCondition(prop, selectExpression, prefix);
                case "MonthToDate":
                    return new MonthToDate().GetCondition(prop, selectExpression, prefix);
                case "YearToDate":
                    return new YearToDate().GetCondition(prop, selectExpression, prefix);
                case "DaysAgo":
                    return new DaysAgo().GetCondition(prop, selectExpression, prefix);
                case "MonthAgo":
                    return new MonthAgo().GetCondition(prop, selectExpression, prefix);
                case "minData":
                    return await getMinMax(prop, selectExpression, prefix, true, chartInfo);
                case "maxData":
                    return await getMinMax(prop, selectExpression, prefix, false, chartInfo);
                default:
                    return null;
            }
        }

        private static async Task<BLL.Process.DataProvider.TableForm.Condition> getMinMax(
            BLL.Security.UsersProperty prop,
            string selectExpression,
            string prefix,
            bool isMin,
            ChartInfo chartInfo)
        {
            string[] minMaxValue = await DataProvider.TableForm.TableFromPivot.getMinMax(prop, null, chartInfo);

            return new DataProvider.TableForm.Condition()
            {
                ConditionString = string.Format("{0} = @min_max_{1}", selectExpression, prefix),
                Parameters = new List<string[]>() { new string[] { "@min_max_" + prefix, minMaxValue[isMin ? 0 : 1] } }
            };
        }

        /// <summary>
        /// Compares the column against today's Persian date formatted with Value[1]; an optional
        /// seventh element, Value[6], picks the comparison operator.
        /// </summary>
        private class GetDate : DataProvider.TableForm.IGetCondition
        {
            public DataProvider.TableForm.Condition GetCondition(BLL.Security.UsersProperty prop, string selectExpression, string prefix)
            {
                string filterValue = GetDateString(prop.Value[1]);
                string sign = "=";
                if (prop.Value.Count >= 7)
                {
                    // Codes map as gr to >, eqgr to >=, ls to <, eqls to <=, eq to =, and nteq to
                    // !=; any other code, or a list shorter than seven elements, keeps =.
                    sign = (prop.Value[6].Equals("gr") ? ">" : (prop.Value[6].Equals("eqgr") ? ">=" : (prop.Value[6].Equals("ls") ? "<" : (prop.Value[6].Equals("eqls") ? "<=" : (prop.Value[6].Equals("eq") ? "=" : (prop.Value[6].Equals("nteq") ? "!=" : "=" ))))));
                }
                // For example, "x" with sign ">=" and prefix "1" yields "x >= @GetDateParam1",
                // with the formatted date bound to @GetDateParam1.
                return new DataProvider.TableForm.Condition()
                {
                    ConditionString = string.Format("{0} " + sign + " @GetDateParam"+prefix, selectExpression),
                    Parameters = new List<string[]>() { new string[] { "@GetDateParam" + prefix, filterValue } },
                    
                };
            }

            private static string GetDateString(string format)
            {
                return CommonUtils.getFormattedPersianDate(DateTime.Now, format);
            }
        }


        /// <summary>
        /// Builds a BETWEEN range from the first day of the current Persian month to today; _1
        /// receives the start and _2 today, because BETWEEN expects the lower bound first.
        /// </summary>
        private class MonthToDate : DataProvider.TableForm.IGetCondition
        {
            public DataProvider.TableForm.Condition GetCondition(BLL.Security.UsersProperty prop, string selectExpression, string prefix)
            {
                // Value[1] holds the date pattern, so at least two elements are required.
                if (prop.Value.Count < 2)
                    throw new Exception("حداقل دو مقدار باید انتخاب شده باشد");

                string param1 = GetToday(prop.Value[1]);
                string param2 = GetStartMonth(prop.Value[1]);

                return new DataProvider.TableForm.Condition()
                {
                    ConditionString = string.Format("{0} BETWEEN @MTDParam{1}_1 AND @MTDParam{1}_2", selectExpression, prefix),
                    Parameters = new List<string[]>() {
                        new string[] { "@MTDParam"+prefix+"_1", param2}, new string[] { "@MTDParam"+prefix+"_2", param1}
                    }
                };
            }

            private static string GetToday(string format)
            {
                return CommonUtils.getFormattedPersianDate(DateTime.Now, format);
            }

            private static string GetStartMonth(string format)
            {
                System.Globalization.PersianCalendar oCulture = new System.Globalization.PersianCalendar();
                System.Globalization.PersianCalendar pc = new System.Globalization.PersianCalendar();

                // Passing PersianCalendar to the DateTime constructor reads year, month, 1 as a
                // Persian date, giving the Gregorian instant of the Persian month's first day
                // before formatting.
                return CommonUtils.getFormattedPersianDate(new DateTime(pc.GetYear(DateTime.Now), pc.GetMonth(DateTime.Now), 1, oCulture), format);
            }
        }

        private class YearToDate : DataProvider.TableForm.IGetCondition
        {
            public DataProvider.TableForm.Condition GetCondition(BLL.Security.UsersProperty prop, string selectExpression, string prefix)
            {
                if (prop.Value.Count < 2)
                    throw new Exception("حداقل دو مقدار باید انتخاب شده باشد");

                string param1 = GetToday(prop.Value[1]);
                string param2 = GetStartYear(prop.Value[1]);

                return new DataProvider.TableForm.Condition()
                {
                    ConditionString = string.Format("{0} BETWEEN @MTDParam{1}_1 AND @MTDParam{1}_2", selectExpression, prefix),
                    Parameters = new List<string[]>() {
                        new string[] { "@MTDParam"+prefix+"_1", param2}, new string[] { "@MTDParam"+prefix+"_2", param1}
                    }
                };
            }

            private static string GetToday(string format)
            {
                return CommonUtils.getFormattedPersianDate(DateTime.Now, format);
            }

            private static string GetStartYear(string format)
            {
                System.Globalization.PersianCalendar now = new System.Globalization.PersianCalendar();
                // Turns the pattern into a composite format string, with day as argument 0, month
                // as 1 and year as 2. Tracing "yyyy/mm/dd": the d step gives "yyyy/mm/{0:00}", the
                // m step "yyyy/{1:00}/{0:00}", and the y step "{2:0000}/{1:00}/{0:00}". Each run
                // of letters becomes the same number of zero digits, which pads the number to that
                // width.
                format = Regex.Replace(format, "(d+)", "{0:$1}").Replace("d", "0");
                format = Regex.Replace(format, "(m+)", "{1:$1}").Replace("m", "0");
                format = Regex.Replace(format, "(y+)", "{2:$1}").Replace("y", "0");

                System.Globalization.PersianCalendar oCulture = new System.Globalization.PersianCalendar();
                DateTime dt = new DateTime(now.GetYear(DateTime.Now), 1, 1, oCulture);
                // The year is reduced modulo 100 only when the placeholder is exactly "{2:00}",
                // i.e. the pattern had "yy"; "{2:0000}" does not match because "00" is followed by
                // another 0 instead of "}".
                return string.Format(format, now.GetDayOfMonth(dt), now.GetMonth(dt), (Regex.IsMatch(format, "{2:00}") ? now.GetYear(dt) % 100 : now.GetYear(dt)));
            }
        }

        /// <summary>
        /// Range from Value[2] days ago to Value[3] days ago, in that order, formatted with
        /// Value[1]; e.g. Value[2] "7" and Value[3] "0" span from seven days ago to today. Four
        /// elements are required.
        /// </summary>
        private class DaysAgo : DataProvider.TableForm.IGetCondition
        {
            public DataProvider.TableForm.Condition GetCondition(BLL.Security.UsersProperty prop, string selectExpression, string prefix)
            {
                if (prop.Value.Count < 4)
                    throw new Exception("حداقل دو مقدار باید انتخاب شده باشد");

                string param1 = GetDaysAgo(prop.Value[1], prop.Value[2]);
                string param2 = GetDaysAgo(prop.Value[1], prop.Value[3]);

                return new DataProvider.TableForm.Condition()
                {
                    ConditionString = string.Format("{0} BETWEEN @MTDParam{1}_1 AND @MTDParam{1}_2", selectExpression, prefix),
                    Parameters = new List<string[]>() {
                        new string[] { "@MTDParam"+prefix+"_1", param1}, new string[] { "@MTDParam"+prefix+"_2", param2}
                    }
                };
            }

            private static string GetToday(string format)
            {
                System.Globalization.PersianCalendar now = new System.Globalization.PersianCalendar();
                format = Regex.Replace(format, "(d+)", "{0:$1}").Replace("d", "0");
                format = Regex.Replace(format, "(m+)", "{1:$1}").Replace("m", "0");
                format = Regex.Replace(format, "(y+)", "{2:$1}").Replace("y", "0");
                return string.Format(format, now.GetDayOfMonth(DateTime.Now), now.GetMonth(DateTime.Now), (Regex.IsMatch(format, "{2:00}") ? now.GetYear(DateTime.Now) % 100 : now.GetYear(DateTime.Now)));
            }

            private static string GetDaysAgo(string format, string FromAgo)
            {
                System.Globalization.PersianCalendar now = new System.Globalization.PersianCalendar();
                format = Regex.Replace(format, "(d+)", "{0:$1}").Replace("d", "0");
                format = Regex.Replace(format, "(m+)", "{1:$1}").Replace("m", "0");
                format = Regex.Replace(format, "(y+)", "{2:$1}").Replace("y", "0");

                DateTime dt = DateTime.Now;
                // The day count is parsed as a double and subtracted, so "1.5" moves back a day
                // and a half and a negative count moves forward in time.
                dt = dt.AddDays((-1) * Double.Parse(FromAgo));

                return string.Format(format, now.GetDayOfMonth(dt), now.GetMonth(dt), (Regex.IsMatch(format, "{2:00}") ? now.GetYear(dt) % 100 : now.GetYear(dt)));
            }
        }

        /// <summary>
        /// Range whose bounds lie Value[2] and Value[3] Persian months back, with optional day
        /// offsets Value[4] and Value[5] applied to the lower and upper bound respectively. Four
        /// elements are required and the offsets are read only when present.
        /// </summary>
        private class MonthAgo : DataProvider.TableForm.IGetCondition
        {
            public DataProvider.TableForm.Condition GetCondition(BLL.Security.UsersProperty prop, string selectExpression, string prefix)
            {
                if (prop.Value.Count < 4)
                    throw new Exception("حداقل دو مقدار باید انتخاب شده باشد");

                string param1 = GetMonthAgo(prop.Value[1], prop.Value[2], (prop.Value.Count < 5 ? null : prop.Value[4]));
                string param2 = GetMonthAgo(prop.Value[1], prop.Value[3], (prop.Value.Count < 6 ? null : prop.Value[5]));

                return new DataProvider.TableForm.Condition()
                {
                    ConditionString = string.Format("{0} BETWEEN @MTDParam{1}_1 AND @MTDParam{1}_2", selectExpression, prefix),
                    Parameters = new List<string[]>() {
                        new string[] { "@MTDParam"+prefix+"_1", param1}, new string[] { "@MTDParam"+prefix+"_2", param2}
                    }
                };
            }

            private static string GetToday(string format)
            {
                System.Globalization.PersianCalendar now = new System.Globalization.PersianCalendar();
                format = Regex.Replace(format, "(d+)", "{0:$1}").Replace("d", "0");
                format = Regex.Replace(format, "(m+)", "{1:$1}").Replace("m", "0");
                format = Regex.Replace(format, "(y+)", "{2:$1}").Replace("y", "0");
                return string.Format(format, now.GetDayOfMonth(DateTime.Now), now.GetMonth(DateTime.Now), (Regex.IsMatch(format, "{2:00}") ? now.GetYear(DateTime.Now) % 100 : now.GetYear(DateTime.Now)));
            }

            private static string GetMonthAgo(string format, string ago, string offset)
            {
                System.Globalization.PersianCalendar now = new System.Globalization.PersianCalendar();
                format = Regex.Replace(format, "(d+)", "{0:$1}").Replace("d", "0");
                format = Regex.Replace(format, "(m+)", "{1:$1}").Replace("m", "0");
                format = Regex.Replace(format, "(y+)", "{2:$1}").Replace("y", "0");

                DateTime dt = DateTime.Now;
                // PersianCalendar.AddMonths shifts by Persian months, so month lengths follow that
                // calendar.
                dt = now.AddMonths(dt, (-1) * Int32.Parse(ago));

                // With no offset, the day of month after the shift is kept.
                int thisDay = now.GetDayOfMonth(dt);
                if (offset != null)
                {
                    bool fromEnd = false;
                    // An "@" anywhere marks the offset as relative: those days are added to the
                    // shifted date and only the resulting day number is kept, while month and year
                    // below still come from dt.
                    if (Regex.IsMatch(offset, ".*@.*"))
                    {
                        fromEnd = true;
                        offset = offset.Replace("@", "");
                    }
                    // Whitespace is removed and an empty result counts as 0, so "@" alone keeps
                    // dt's own day.
                    offset = Regex.Replace(offset, @"\s", "");
                    if (string.IsNullOrEmpty(offset))
                    {
                        offset = "0";
                    }
                    int _offset = int.Parse(offset);
                    if (fromEnd)
                    {
                        thisDay = now.GetDayOfMonth(now.AddDays(dt, _offset));
                    }
                    else
                    {
                        // Without "@", a positive offset is an absolute day number and a negative
                        // one counts back from the month's end, e.g. in a 30-day month -1 gives 30
                        // and -3 gives 28.
                        int daysOfMonth = now.GetDaysInMonth(now.GetYear(dt), now.GetMonth(dt));

                        thisDay = _offset < 0 ? daysOfMonth + _offset + 1 : _offset;
                    }
                }

                // The day is thisDay, while month and year are those of the shifted date dt.
                return string.Format(format, thisDay, now.GetMonth(dt), (Regex.IsMatch(format, "{2:00}") ? now.GetYear(dt) % 100 : now.GetYear(dt)));
            }
        }
    }

}
