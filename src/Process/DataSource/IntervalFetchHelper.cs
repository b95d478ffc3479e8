/*
 * Works out the date window for the next incremental fetch of a data source and prepares the
 * destination table for the fetched rows. getRequest reads the latest history row through
 * getLastRun and uses its To as the lower bound, or the configured start on the first run. It
 * formats the current time as the upper bound with getDate, and optional minute offsets and
 * formulas can shift either bound; stringToDate converts text back to a DateTime for either
 * calendar. addSchemaRows appends the bookkeeping columns to a schema table.
 * removeDublicatedRowsScript deletes superseded and trashed rows on the destination inside the
 * caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace BLL.Process.DataSource
{
    public class IntervalFetchHelper
    {
        /// <summary>
        /// Names of the bookkeeping columns that addSchemaRows appends; the delete script in
        /// removeDublicatedRowsScript writes the _IntervalId name literally rather than through
        /// this constant.
        /// </summary>
        public const string COLUMN_NAME_ID   = "_IntervalId";
        public const string COLUMN_NAME_FROM = "_from";
        public const string COLUMN_NAME_TO   = "_to";

        /// <summary>
        /// Returns the history row with the greatest To for the data source, or null if it has
        /// never run. To is ordered as a string, so the latest row is the one with the lexically
        /// largest value.
        /// </summary>
        internal static EDMs.tbl_IntervalFetchHistory getLastRun(long id)
        {
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                //read exection history for this datasource
                return db.tbl_IntervalFetchHistory.Where(m => m.DatasourceId == id).OrderByDescending(m=>m.To).Take(1).FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns null when interval fetching is missing or disabled; otherwise builds the window
        /// for the next fetch. dateType must be one of the two values that getDate and stringToDate
        /// handle, or the call throws.
        /// </summary>
        public static IntervalFetchParameter getRequest(long id, IntervalFetchModel intervalFetch,
            BLL.Log.LogManager.RouteInfo info)
        {
            if (intervalFetch == null || !intervalFetch.enable.GetValueOrDefault())
                return null;

            // Interval fetching also needs the SyncDatasource license flag; without it the call
            // throws a user-facing exception instead of returning null.
            if (!ApplicationLicense.ClientLicenseManager.GetInstance(false).License.SyncDatasource)
            {
                throw new SolmerioException($"رد دسترسی",
                    $"برای استفاده از قابلیت تقسیم کردن باید از «ماژول تقسیم کردن منابع داده بزرگ» استفاده کنید.");
            }

            //read last time when data are received.
            var tbl_IntervalFetchHistory = getLastRun(id);


            //prepare collected data for later usage in query
            DateTime now        =  DateTime.Now;
            // Copies the wall-clock time before minuteOffset moves now, so execTime records when
            // the request was made rather than the shifted bound.
            DateTime execTime   = new DateTime(now.Ticks);
            // A null minuteOffset also differs from 0, but GetValueOrDefault then adds zero
            // minutes. Example: an offset of -30 at 10:00 makes now 09:30, and to is formatted
            // from 09:30.
            if (intervalFetch.minuteOffset != 0)
            {
                now = now.AddMinutes(intervalFetch.minuteOffset.GetValueOrDefault());
            }

            // Lower bound: the configured start on the first run, otherwise the previous run's To,
            // so consecutive windows meet without a gap.
            var from = (tbl_IntervalFetchHistory == null) ? intervalFetch.start : tbl_IntervalFetchHistory.To;
            // Applies only to later runs, because it parses the stored To. Example: a To of 10:00
            // with minuteOffsetFrom -5 gives a from of 09:55, overlapping the previous window by
            // five minutes.
            if (intervalFetch.minuteOffsetFrom != 0 && tbl_IntervalFetchHistory != null)
            {
                DateTime dt = stringToDate(tbl_IntervalFetchHistory.To, intervalFetch);
                dt = dt.AddMinutes(intervalFetch.minuteOffsetFrom.GetValueOrDefault());
                from = getDate(dt, intervalFetch);
            }

            var to = getDate(now, intervalFetch);

            // formulaTo replaces the formatted upper bound entirely and is evaluated against the
            // shifted now.
            if (!string.IsNullOrEmpty(intervalFetch.formulaTo))
            {
                to = BLL.WebResource.WebAccessibleResource.DataMatchFunction.setInput(intervalFetch.formulaTo, now);
            }

            // formulaFrom is applied last, to the from chosen above after parsing it back into a
            // DateTime, so it sees any minuteOffsetFrom shift. On a first run the start value must
            // parse in the configured format.
            if (!string.IsNullOrEmpty(intervalFetch.formulaFrom))
            {
                from = BLL.WebResource.WebAccessibleResource.DataMatchFunction.setInput(intervalFetch.formulaFrom,
                    stringToDate(@from, intervalFetch));
            }

            //prepare the result parameter for this step
            IntervalFetchParameter result = new IntervalFetchParameter()
            {
                from         = from,
                to           = to,
                now          = now,
                isFirstTime  = tbl_IntervalFetchHistory == null,
                FieldId      = intervalFetch.fieldId,
                FieldTrash   = intervalFetch.fieldTrash,
                hasId        = intervalFetch.hasId.GetValueOrDefault(),
                hasTrash     = intervalFetch.hasTrash.GetValueOrDefault(),
                execTime     = execTime
            };

            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                //if to value is already iniserted, read it as original data.
                var existingPart =
                    db.tbl_IntervalFetchHistory.Where(m => m.DatasourceId == id && m.To == to)
                        .FirstOrDefault();
                // If a history row already has this To, for example when the run repeats within
                // the same formatted period, that part's stored parameters are rebuilt from the
                // data source detail and returned in place of the fresh window.
                if (existingPart != null)
                {
                    IntervalFetchParameter intervalFetchParam =
                        IntervalFetchParameter.getFormDataSource(
                            db.tbl_DataSources.FirstOrDefault(m => m.Id == id)?.Detail, existingPart);
                    Debugger.LogString("[IntervalFetchParameter] getRequest - Request with same [To] exists in database. [TO]=" + existingPart.To + " [From]=" + existingPart.From + " orgFrom=" + from);
                    return intervalFetchParam;
                }
            }

            return result;
        }

        /// <summary>
        /// Appends schema-table rows for _IntervalId and, when addFromToColumn is true, for the
        /// nullable nvarchar(400) _from and _to columns. The schema table must already have columns
        /// with these names, and values are stored as strings.
        /// </summary>
        internal static void addSchemaRows(DataTable schema, bool addFromToColumn)
        {
            //add _IntervalId Column
            DataRow draw29 = schema.NewRow();
            draw29["ColumnName"]        = COLUMN_NAME_ID;
            draw29["IsIdentity"]        = "false";
            draw29["AllowDBNull"]       = "false";
            draw29["DataTypeName"]      = "int";
            draw29["NumericPrecision"]  = "53";
            draw29["NumericScale"]      = "1";
            draw29["ColumnSize"]        = "17";
            schema.Rows.Add(draw29);

            // Without the flag, only the id column is added.
            if (!addFromToColumn)
                return;


            //add _from Column
            DataRow draw29_1 = schema.NewRow();
            draw29_1["ColumnName"]        = COLUMN_NAME_FROM;
            draw29_1["IsIdentity"]        = "false";
            draw29_1["AllowDBNull"]       = "true";
            draw29_1["DataTypeName"]      = "nvarchar";
            draw29_1["NumericPrecision"]  = "53";
            draw29_1["NumericScale"]      = "1";
            draw29_1["ColumnSize"]        = "400";
            schema.Rows.Add(draw29_1);




            //add _to Column
            DataRow draw29_2 = schema.NewRow();
            draw29_2["ColumnName"]        = COLUMN_NAME_TO;
            draw29_2["IsIdentity"]        = "false";
            draw29_2["AllowDBNull"]       = "true";
            draw29_2["DataTypeName"]      = "nvarchar";
            draw29_2["NumericPrecision"]  = "53";
            draw29_2["NumericScale"]      = "1";
            draw29_2["ColumnSize"]        = "400";
            schema.Rows.Add(draw29_2);
        }

        /// <summary>
        /// Formats a date in the configured calendar and format. jalali-date reads date.Value, so
        /// it needs a non-null date; miladi-date returns null for a null date. Any other dateType
        /// throws NotImplementedException, and a null dateType throws when Equals is called on it.
        /// </summary>
        public static string getDate(DateTime? date, IntervalFetchModel intervalFetch)
        {
            if (intervalFetch.dateType.Equals("jalali-date"))
            {
                return CommonUtils.getFormattedPersianDateCsharpDatetime(date.Value, intervalFetch.format);
            }
            else if (intervalFetch.dateType.Equals("miladi-date"))
            {
                return date?.ToString(intervalFetch.format);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Reverses getDate. Jalali parsing ignores format and splits on slash or dash. Miladi text
        /// must match format exactly under the invariant culture, or ParseExact throws
        /// FormatException.
        /// </summary>
        public static DateTime stringToDate(string date, IntervalFetchModel intervalFetch)
        {
            if (intervalFetch.dateType.Equals("jalali-date"))
            {
                return MD.PersianDateTime.PersianDateTime.Parse(date, "\\/|-").ToDateTime();
            }
            else if (intervalFetch.dateType.Equals("miladi-date"))
            {
                return DateTime.ParseExact(date, intervalFetch.format, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// For the step "day" in any letter case, parses a Persian date string, adds one day and
        /// formats the result back with CommonUtils; any other step gives an empty string.
        /// </summary>
        private static string getNextStep(string step, string baseVar)
        {
            if ("day".Equals(step, StringComparison.InvariantCultureIgnoreCase))
            {
                DateTime? dt = CommonUtils.GetDateFromPersionStringDate(baseVar)?.AddDays(1);
                return CommonUtils.PersianDateString(dt);

            }
            return "";
        }

        /// <summary>
        /// Runs on the caller's connection and transaction and does nothing for a null parameter.
        /// With hasId and id fields set, it deletes rows whose id values occur more than once and
        /// whose _IntervalId differs from id, keeping that interval's copy. With hasTrash and a
        /// trash field set, it deletes rows where that field equals 1.
        /// </summary>
        public static void removeDublicatedRowsScript(IntervalFetchParameter mIntervalFetchParameter, string tableName, int id, SqlConnection destination, SqlTransaction tt)
        {
            if (mIntervalFetchParameter == null)
                return;

            var command = new SqlCommand("", destination, tt);

            // Brackets the schema and table name and doubles each closing bracket, so the name
            // stays a single identifier.
            tableName = "[" + Helper.schema + "].[" + tableName?.Replace("]", "]]") + "]";
            if (mIntervalFetchParameter.hasId)
            {
                if (mIntervalFetchParameter.FieldId?.Count > 0)
                {
                    //get all fieldid to merge
                    var fieldsIdFirst = string.Join(", ", mIntervalFetchParameter.FieldId.Select(m => "[" + m?.Replace("]", "]]") + "]").ToList());
                    // Correlates the subquery alias a with the outer table on every id field; for
                    // example, fields A and B give T.[A] = a.[A] AND T.[B] = a.[B].
                    var fieldsId = string.Join(" AND ", mIntervalFetchParameter.FieldId.Select(m => String.Format("{0}.[{1}] = a.[{1}]", tableName, m?.Replace("]", "]]"))).ToList());
                    var deleteDuplicate = string.Format(@"DELETE FROM {0}
                                         WHERE EXISTS(
                                                 SELECT {1}
                                                 FROM {0} a
                                                 WHERE {2}
                                                 GROUP BY {1}
                                                 HAVING COUNT(*) > 1)
                                                 AND _IntervalId != {3};", tableName, fieldsIdFirst, fieldsId, id);

                    command.CommandText = deleteDuplicate;
                    // A timeout of 0 lets the command run with no time limit.
                    command.CommandTimeout = 0;
                    command.ExecuteNonQuery();
                }
            }
            if (mIntervalFetchParameter.hasTrash && !string.IsNullOrEmpty(mIntervalFetchParameter.FieldTrash))
            {
                var deleteTrash = string.Format(@"DELETE
                                                FROM {0}
                                                WHERE [{1}] = 1", tableName, mIntervalFetchParameter.FieldTrash.Replace("]", "]]"));
                // Reuses the same command, so it keeps the transaction and the zero timeout.
                command.CommandText = deleteTrash;
                command.ExecuteNonQuery();
            }


        }
    }
}
