/*
 * Reads the interval-fetch settings from a JSON detail string and a fetch-history record, and
 * holds the resulting from/to bounds. IntervalFetchModel is the JSON shape, and getFormDataSource
 * maps it and the record onto an IntervalFetchParameter. replacePatterns then puts the bounds into
 * any text that contains the from/to placeholders.
 */
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// Deserialization target for the "intervalFetch" object. Every value is nullable or a
    /// reference, so a key that is missing from the JSON stays null.
    /// </summary>
    public class IntervalFetchModel
    {
        public bool? enable { get; set; }
        public string start { get; set; }
        public string format { get; set; }
        public string dateType { get; set; }
        public List<string> fieldId { get; set; }
        public string fieldTrash { get; set; }
        public bool? hasTrash { get; set; }
        public bool? hasId { get; set; }
        public int? minuteOffset { get; set; }
        public int? minuteOffsetFrom { get; set; }
        public string formulaTo { get; set; }
        public string formulaFrom { get; set; }
        
    }
    public class IntervalFetchParameter
    {
        /// <summary>
        /// Regex for the literal placeholder "@{from}". The braces are escaped because they are
        /// regex metacharacters. TO_PATTERN does the same for "@{to}".
        /// </summary>
        public static string FROM_PATTERN = "@\\{from\\}";
        public static string TO_PATTERN = "@\\{to\\}";


        public string from { get; set; }

        public DateTime now { get; set; }
        public string to { get; set; }
        public int Id { get; set; }
        public bool isFirstTime { get; set; }
        public List<string> FieldId { get; set; }
        public string FieldTrash { get; set; }
        public bool hasId { get; set; }
        public bool hasTrash { get; set; }

        /// <summary>
        /// Replaces the from placeholder first, then the to placeholder, ignoring case. For
        /// example, "d &gt;= '@{FROM}' and d &lt; '@{to}'" with from "A" and to "B" becomes "d
        /// &gt;= 'A' and d &lt; 'B'". Null or empty input is returned as it is. from and to are
        /// used as regex replacement strings, so a "$" in them is read as a substitution token.
        /// </summary>
        public string replacePatterns(string v)
        {
            if(string.IsNullOrEmpty(v))
            {
                return v;
            }
            return Regex.Replace(Regex.Replace(v, FROM_PATTERN, from, RegexOptions.IgnoreCase), TO_PATTERN, to, RegexOptions.IgnoreCase);
        }

        public DateTime execTime { get; set; }

        /// <summary>
        /// Detail is expected to look like {"intervalFetch":{...}}. A missing object or key leaves
        /// FieldId and FieldTrash null and turns hasId and hasTrash into false. The bounds, Id and
        /// now are copied from the history record, execTime is the current local time, and
        /// isFirstTime is always false here.
        /// </summary>
        public static IntervalFetchParameter getFormDataSource(string Detail , tbl_IntervalFetchHistory request)
        {
            var result = JsonConvert.DeserializeAnonymousType(Detail,new { intervalFetch= new IntervalFetchModel() });
            return new IntervalFetchParameter()
            {
                FieldId = result?.intervalFetch?.fieldId,
                FieldTrash = result?.intervalFetch?.fieldTrash,
                from = request.From,
                to = request.To,
                hasId = result?.intervalFetch?.hasId ?? false,
                hasTrash = result?.intervalFetch?.hasTrash ?? false,
                Id = request.Id,
                isFirstTime = false,
                now = request.ExecuteDate,
                execTime= DateTime.Now,
            };
        }
    }
}
