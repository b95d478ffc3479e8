/*
 * Manages dashboard data sources: it deletes them and the relations between them, runs SQL, MDX
 * and Excel queries, returns results as lists or CSV text, and schedules refresh jobs. Each SQL
 * and MDX query method first passes its query through ValidateQueryGloabalVariables, which swaps
 * {{name}} and @v{...} placeholders for values from the user's properties and the global variables
 * table. DeleteDataSource cascades: it removes relations, jobs, charts, the stored table and
 * permission rows, then recurses into automatic time data sources that point at the deleted one.
 * createTimeTableIfNeed builds the calendar table dsc_Time_Datasource only when a probe query on
 * it fails.
 */
using BLL.Process.Alert;
using BLL.Process.DataSource;
using BLL.Process.OLAP;
using EDMs;
using LumenWorks.Framework.IO.Csv;
using Microsoft.AnalysisServices.AdomdClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BLL.Process
{
    /// <summary>
    /// Static helpers plus nested constant and model types for data source records in
    /// tbl_DataSources.
    /// </summary>
    public class DataSources
    {
        /// <summary>
        /// One column of a stored schema. newName starts equal to name so callers can rename a
        /// column and still keep the source name.
        /// </summary>
        public class SchemaEntry
        {
            public string name { get; set; }
            public string newName { get; set; }
            public string type { get; set; }
            public bool allowNulls { get; set; }
            /// <summary>
            /// Parses a schema kept as DataSet XML. It reads the table named "SchemaTable" and
            /// builds one entry per row. A null or empty string gives an empty list, and so does
            /// XML with no such table, because the loop bound falls back to 0.
            /// </summary>
            public static List<SchemaEntry> getSchema(string schema)
            {
                if (string.IsNullOrEmpty(schema)) return new List<SchemaEntry>();
                DataSet ds = new DataSet();
                ds.ReadXml(new StringReader(schema));
                DataTable csvColumns = ds.Tables["SchemaTable"];
                List<SchemaEntry> result = new List<SchemaEntry>();
                for (int i = 0; i < (csvColumns?.Rows.Count ?? 0); i++)
                {
                    DataRow row = csvColumns.Rows[i];
                    string name = row["ColumnName"].ToString();
                    // AllowDBNull is compared as lower-cased text, so "True" and "true" both count
                    // and any other text counts as false.
                    bool allowNulls = row["AllowDBNull"].ToString().ToLower() == "true";
                    result.Add(new SchemaEntry() { name = name, newName = name, type = GetType(row), allowNulls = allowNulls });
                }

                return result;
            }
            /// <summary>
            /// Builds a SQL column type from a schema row. Sized types take "(size)", with any size
            /// over 4000 written as MAX. Precision types take "(precision)" or "(precision,scale)".
            /// Any other type gets an empty suffix. An nvarchar of size 50 gives "nvarchar (50)",
            /// and a decimal 18/2 gives "decimal (18,2)" when HasScale is true. ColumnSize must
            /// parse as an int, or int.Parse throws.
            /// </summary>
            public static string GetType(DataRow dr)
            {
                int size = int.Parse(dr["ColumnSize"].ToString());
                var Type = dr["DataTypeName"].ToString();
                return string.Format("{0} {1}", Type, BLL.Process.DataSource.Helper.HasSize(Type) ? "(" + (size > 4000 ? "MAX" : size.ToString()) + ")" :
                BLL.Process.DataSource.Helper.HasPrecision(Type) ? ("(" + dr["NumericPrecision"].ToString() + (BLL.Process.DataSource.Helper.HasScale(Type) ? "," + dr["NumericScale"].ToString() : "") + ")") : ""
                    );
            }
        }
        /// <summary>
        /// Values stored in tbl_DataSources.SystemType. DeleteDataSource treats 0 as user-defined
        /// and 6 and 8 as time sources. The values are not declared in numeric order: 5 follows 6.
        /// </summary>
        public class SystemType
        {
            public const int TYPE_USER_DEFINED = 0;
            public const int TYPE_FORM = 1;
            public const int TYPE_FORMS_SUBTABLES = 2;
            public const int TYPE_FORMS_SUBTABLES_HIDDEN = 3;
            public const int TYPE_SYSTEM = 4;
            public const int TYPE_TIME = 6;
            public const int TYPE_OLAP_CALC_TABLE = 5;
            public const int TYPE_WORKFLOW = 7;
            public const int TYPE_TIME_AUTOMATIC = 8;
        }
        
        /// <summary>
        /// Values for the data source model type: 0 for SQL, 1 for DAX.
        /// </summary>
        public class ModelType
        {
            public const int SQL = 0;
            public const int DAX = 1;
        }
        /// <summary>
        /// Data source kinds stored in tbl_DataSources.Type. The indexer and GetNameOfDataType give
        /// the same labels except for File, which the indexer labels "XML" and the static method
        /// labels "File". Unknown numbers give an empty string from both.
        /// </summary>
        public class Types
        {

            public const int MsOlap = 1;
            public const int MSSQL = 2;
            public const int MySQL = 3;
            public const int File = 4;
            public const int WebResource = 5;
            public const int JoinDatasource = 6;
            public string this[int index]
            {
                get
                {
                    switch (index)
                    {
                        case MsOlap:
                            return "Microsoft Analysis Service";
                        case MSSQL:
                            return "Microsoft MSSQL";
                        case MySQL:
                            return "MySQL";
                        case File:
                            return "XML";
                        case WebResource:
                            return "WebResource";
                        case JoinDatasource:
                            return "Integrated Datasource";
                        default:
                            return "";
                    }
                }
            }
            public static string GetNameOfDataType(int type)
            {
                switch (type)
                {
                    case MsOlap:
                        return "Microsoft Analysis Service";
                    case MSSQL:
                        return "Microsoft MSSQL";
                    case MySQL:
                        return "MySQL";
                    case File:
                        return "File";
                    case WebResource:
                        return "WebResource";
                    case JoinDatasource:
                        return "Integrated Datasource";
                    default:
                        return "";
                }
            }
        }
        /// <summary>
        /// Makes sure the calendar table exists on the destination connection, opening the
        /// connection if it is closed. Any exception from the probe query is taken to mean the
        /// table must be rebuilt. When a transaction is given, every command and the bulk copy are
        /// enlisted in it.
        /// </summary>
        public static void createTimeTableIfNeed(SqlConnection destination, SqlTransaction t = null)
        {
            if (destination.State != ConnectionState.Open)
                destination.Open();

            SqlCommand m;

            if (t != null)
                m = new SqlCommand("select top 1 * from dsc_Time_Datasource", destination, t);
            else
                m = new SqlCommand("select top 1 * from dsc_Time_Datasource", destination);

            try
            {
                // ExecuteNonQuery serves only as a probe here. The row is never read, and the call
                // throws if the table cannot be selected.
                var res = m.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The column order here must match the row[0]..row[13] indexes below and the
                // column list of the CREATE TABLE statement.
                DataTable dTable = new DataTable();
                dTable.Columns.Add("Miladi", typeof(DateTime));
                dTable.Columns.Add("MiladiString", typeof(string));
                dTable.Columns.Add("Shamsi-yyyy", typeof(string));
                dTable.Columns.Add("Shamsi-yy", typeof(string));
                dTable.Columns.Add("ShamsiYear", typeof(string));
                dTable.Columns.Add("ShamsiMonth", typeof(int));
                dTable.Columns.Add("ShamsiMonthName", typeof(string));
                dTable.Columns.Add("ShamsiDayOfMonth", typeof(int));
                dTable.Columns.Add("ShamsiDayOfWeek", typeof(int));
                dTable.Columns.Add("ShamsiDayOfYear", typeof(int));
                dTable.Columns.Add("ShamsiWeekOfYear", typeof(int));
                dTable.Columns.Add("ShamsiSeason", typeof(int));
                dTable.Columns.Add("ShamsiSeasonName", typeof(string));
                dTable.Columns.Add("ShamsiDayName", typeof(string));

                PersianCalendar p = new PersianCalendar();

                // 130 * 365 = 47,450 consecutive days starting at 1920/01/01. Leap days are not
                // added to the count, so the range ends a little short of 130 calendar years.
                int yearCount = 130;
                int T = 365 * yearCount;
            
                DateTime startDate = Convert.ToDateTime("1920/01/01");
                for (int i = 0; i < T; i++)
                {
                    var row = dTable.NewRow();
                    row[0] = startDate;
                    row[1] = startDate.ToString("MM/dd/yyyy");
                    row[2] = string.Format("{0:0000}/{1:00}/{2:00}", p.GetYear(startDate), p.GetMonth(startDate), p.GetDayOfMonth(startDate));
                    // Two-digit year: the Persian year minus 1300. Year 1350 gives "50", so the
                    // value reads "50/MM/dd".
                    row[3] = string.Format("{0:00}/{1:00}/{2:00}", p.GetYear(startDate) - 1300, p.GetMonth(startDate), p.GetDayOfMonth(startDate));
                    row[4] = p.GetYear(startDate).ToString();
                    row[5] = p.GetMonth(startDate);
                    row[6] = CommonUtils.GetMonthPersianName(p.GetMonth(startDate));
                    row[7] = p.GetDayOfMonth(startDate);
                    row[8] = p.GetDayOfWeek(startDate);
                    row[9] = p.GetDayOfYear(startDate);
                    // Weeks start on Saturday, and week 1 is the first week with at least four
                    // days in the new year.
                    row[10] = p.GetWeekOfYear(startDate, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Saturday);
                    var month = p.GetMonth(startDate);
                    // Months 1–3 map to season 1, 4–6 to 2, 7–9 to 3 and 10–12 to 4. Month 5 gives
                    // season 2. The next line picks the matching season name on the same
                    // thresholds.
                    row[11] = month <= 3 ? 1 : month <= 6 ? 2 : month <= 9 ? 3 : 4;
                    row[12] = month <= 3 ? "بهار" : month <= 6 ? "تابستان" : month <= 9 ? "پاییز" : "زمستان";
                    row[13] = CommonUtils.GetDayPersianName((int)p.GetDayOfWeek(startDate));
                    dTable.Rows.Add(row);
                    startDate = startDate.AddDays(1);
                }

                // Drops any existing table of that name, then creates it in Helper.schema with SQL
                // types that match the DataTable columns, so the bulk copy can map them by
                // position.
                string QC = string.Format(
                        @"IF OBJECT_ID('{0}', 'U') IS NOT NULL DROP TABLE {0};
                                        CREATE TABLE [" + BLL.Process.DataSource.Helper.schema + @"].{0} (
                                        Miladi date,
                                        MiladiString nvarchar(20),
                                        [Shamsi-yyyy] nvarchar(20),
                                        [Shamsi-yy] nvarchar(20),
                                        ShamsiYear nvarchar(20),
                                        ShamsiMonth int,
                                        ShamsiMonthName nvarchar(100),
                                        ShamsiDayOfMonth int,
                                        ShamsiDayOfWeek int,
                                        ShamsiDayOfYear int,
                                        ShamsiWeekOfYear int,
                                        ShamsiSeason int,
                                        ShamsiSeasonName nvarchar(100),
                                        ShamsiDayName nvarchar(30)
                                    )", "dsc_Time_Datasource");

                if (t != null)
                    m = new SqlCommand(QC, destination, t);
                else
                    m = new SqlCommand(QC, destination);
                m.ExecuteNonQuery();

                SqlBulkCopy bulkCopy;
                // With a transaction, the bulk copy must share the open connection and
                // transaction. Without one, it opens its own connection from the connection
                // string.
                if (t != null)
                    bulkCopy = new SqlBulkCopy(destination, SqlBulkCopyOptions.Default, t);
                else
                    bulkCopy = new SqlBulkCopy(destination.ConnectionString);
                using (bulkCopy)
                {
                    // A timeout of 0 removes the time limit for loading all 47,450 rows.
                    bulkCopy.BulkCopyTimeout = 0;
                    bulkCopy.DestinationTableName = "dsc_Time_Datasource";

                    bulkCopy.WriteToServer(dTable);
                }
            }
            

        }
        /// <summary>
        /// Deletes every relation row under one relation meta id. The OLAP cleanup runs per row,
        /// and its failures are swallowed so the database rows are still removed and saved. The
        /// meta row itself stays in place.
        /// </summary>
        public static void deleterelation_impl(int id, DashboardAppDataEntities db)
        {
            List<tbl_DatasourceInterRelation> related = db.tbl_DatasourceInterRelation.Where(m => m.DatasourceInterRelationMetaId == id).ToList();
            related.ForEach(r => {
                try {
                    OlapHelper.DeleteRelationWithProcess(r);
                } catch (Exception ex) { }
            });
            db.tbl_DatasourceInterRelation.RemoveRange(related);
            db.SaveChanges();
        }
        /// <summary>
        /// The data sources that a relation joins, each once. A user may delete or edit the
        /// relation when they may edit all of them.
        /// </summary>
        public static List<int> getRelationDatasources(int metaId, DashboardAppDataEntities db)
        {
            // Relation rows are loaded before SelectMany, so the pairing runs in memory. Rows
            // (1,2) and (2,3) give [1, 2, 3].
            return db.tbl_DatasourceInterRelation.Where(k => k.DatasourceInterRelationMetaId == metaId).ToList().SelectMany(k => new[] { k.LeftDatasourceId, k.RightDatasourceId }).Distinct().ToList();
        }
        /// <summary>
        /// Deletes relation metas by id. Each id needs Edit permission on every data source the
        /// relation joins. A failure for one id goes into errors as "id = N, message" and the loop
        /// moves on to the next id. deleterelation_impl saves on its own, so a failure after it
        /// leaves that id's relation rows deleted while its meta stays.
        /// </summary>
        public static DeleteItemInfo DeleteRelation(List<int> Ids, DashboardAppDataEntities db , BLL.Log.LogManager.RouteInfo routeInfo)
        {
            List<PackageInfoModel.Item> deleted = new List<PackageInfoModel.Item>();
            List<string> deletedNames = new List<string>();
            List<int> changedDatasource = new List<int>();
            List<string> errors = new List<string>();
            if (Ids != null)
                {
                    Ids.ForEach(m => {
                        try
                        {
                            Security.Permissions.HasPermissionForActionWithException((int)Security.Permissions.Types.DataSource, getRelationDatasources(m, db), (int)Security.Permissions.Actions.Edit, routeInfo.username, routeInfo);
                            deleterelation_impl(m, db);
                            var item = db.tbl_DatasourceInterRelationMeta.Find(m);
                            db.tbl_DatasourceInterRelationMeta.Remove(item);
                            deleted.Add(new PackageInfoModel.Item { id = m, type = (int)Packages.PriorityDataSource.Relation });
                            deletedNames.Add(item.Name);
                            db.tbl_DatasourceInterRelation.Where(k => k.DatasourceInterRelationMetaId == m).ToList().ForEach(k => {
                                changedDatasource.Add(k.LeftDatasourceId);
                                changedDatasource.Add(k.RightDatasourceId);
                            });
                        }catch(Exception ex)
                        {
                            errors.Add($"id = {m}, {ex.Message}");
                        }

                    });
                    // A single save for all the meta removals queued in the loop above.
                    db.SaveChanges();
                }

            // Rebuilds indexes once per affected data source, then recomputes the column relation
            // rules across all relations.
            changedDatasource.Distinct().ToList().ForEach(m => { SqlServerSchema.CreateIndex(m); });

            DatasourceColumnsInterRelation.GetInstance().CalculateRules();
            return new DeleteItemInfo
            {
                deleted = deleted,
                errors = errors,
                deletedNames = deletedNames
            };
        }
        /// <summary>
        /// this function will calculate some variable if distasource is disable
        /// </summary>
        /// <param name="ChartInfo"></param>
        /// <param name="notEditMode"></param>
        /// <param name="EditPermission"></param>
        /// <returns></returns>
        public static object CheckDisableDatasource(ChartInfo ChartInfo, bool notEditMode, bool EditPermission, BLL.Log.LogManager.RouteInfo routeInfo)
        {
            // Checks the chart's own data source together with every related one, each only once.
            // DataSourceId must have a value, or .Value throws.
            List<int> relatedDs = GetTableResult.GetRelatedDatasource(ChartInfo);
            if (relatedDs == null)
                relatedDs = new List<int>();
            relatedDs.Add(ChartInfo.DataSourceId.Value);
            relatedDs = relatedDs.Distinct().ToList();
            foreach (var dsId in relatedDs)
            {
                var Datasource = new DashboardAppDataEntities().tbl_DataSources.Find((long)dsId);
                // A missing data source ends the whole check with null, which means "not
                // disabled", even when other data sources have not been checked yet.
                if (Datasource == null) return null;

                bool disable = false;
                string disableMessage = "";
                // MSSQL sources read their disable state through DataSourceAddMsOlap. Join sources
                // read it from the JSON in Detail. Every other type counts as enabled.
                if (Datasource.Type == Types.MSSQL)
                {
                    var Datasource1 = new DataSourceAddMsOlap(Datasource, routeInfo);
                    disable = Datasource1.Disable;
                    disableMessage = Datasource1.DisableMessage;
                }
                if (Datasource.Type == Types.JoinDatasource)
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    var Datasource1 = js.Deserialize<JoinDatasourseModel>(Datasource.Detail);
                    disable = Datasource1.disable;
                    disableMessage = Datasource1.disableMessage;
                }
                // Disabled sources block only outside edit mode. The first blocking source returns
                // the error object, using a built-in message when the stored one is empty.
                if (disable && notEditMode)
                {
                    if (string.IsNullOrEmpty(disableMessage))
                        disableMessage = "این منبع داده در حال تغییر است. به زودی داده\u200Cهای این گزارش در دسترس خواهد بود.";
                    return new { data = false, err_code = 0, err_message = disableMessage, editPermission = EditPermission };
                }
            }
            return null;
        }
        /// <summary>
        /// Loads every data source and keeps only those the user has View permission on. The
        /// filtering runs in memory after the full table is read.
        /// </summary>
        public static List<EDMs.tbl_DataSources> GetList(string username)
        {
            var result = new _Manager().DashboardManager.tbl_DataSources.ToList();
            var authIds = Security.Permissions.HasPermissionForAction((int)Security.Permissions.Types.DataSource, result.Select(m => (int)m.Id).ToList(), (int)Security.Permissions.Actions.View, username);
            return result.Where(m => authIds.Contains((int)m.Id)).ToList();
        }
        /// <summary>
        /// this function converts a csv string to a List of Lists
        /// </summary>
        /// <param name="data"> data of a csv file </param>
        /// <returns>a list of csv lines and each line is a list of its values</returns>
        public static List<List<String>> GetListOfCsvString(string data)
        {
            // hasHeaders is false, so the first line is returned as an ordinary record. FieldCount
            // comes from the first record, and every row is read with that many fields.
            CsvReader reader = new CsvReader(new StringReader(data), false);
            int fieldCount = reader.FieldCount;
            var records = new List<List<String>>();
            while (reader.ReadNextRecord())
            {
                var r = new List<String>();
                for (int i = 0; i < fieldCount; i++)
                    r.Add(reader[i]);
                records.Add(r);

            }
            return records;
        }
        /// <summary>
        /// this function converts a List of Lists to a csv string
        /// </summary>
        /// <param name="result">a list of datatable rows</param>
        /// <returns>converted data to a csv string</returns>
        public static string ConvertListToCsv(List<List<string>> result)
        {
            StringBuilder Str = new StringBuilder();
            result.ForEach(line =>
            {
                var value = line.Select(c =>
                               {
                                   if (c.Contains(",") || c.Contains("\"") || c.Contains("\n"))
                                       return "\"" + Regex.Replace(c.Replace("\"", "\"\""), @"\r\n", "##") + "\"";
                                   else
                                       return c;
                               }).ToArray();
                Str.Append(string.Join(",", value) + Environment.NewLine);
            });
            return Str.ToString();

        }
        public static tbl_DataSources GetDataSourceById(int Id)
        {
            return new _Manager().DashboardManager.tbl_DataSources.Find((long)Id);
        }
        public static tbl_DataSources DeleteDataSource(int Id , string username , bool byUser = false , BLL.Log.LogManager.RouteInfo routeInfo = null)
        {
            using (DashboardAppDataEntities db = new _Manager().DashboardManager)
            {
                return DeleteDataSource(db, Id, username, byUser, routeInfo);
            }
        }
        /// <summary>
        /// Deletes a data source and everything tied to it, using the caller's context. A missing
        /// Id skips the cascade, but the permission cleanup and the log still run with id 0, and
        /// the method returns null.
        /// </summary>
        public static tbl_DataSources DeleteDataSource(DashboardAppDataEntities db , int Id, string username, bool byUser = false , BLL.Log.LogManager.RouteInfo routeInfo = null)
        {
            var Datasource = db.tbl_DataSources.FirstOrDefault(m => m.Id == Id);
            if (Datasource != null)
            {
                bool sysTimeAutoDs = Datasource.SystemType == SystemType.TYPE_TIME || Datasource.SystemType == SystemType.TYPE_TIME_AUTOMATIC;
                // Every non-zero system type other than the two time types counts as a system
                // source. Users cannot delete those, but internal callers (byUser false) can.
                bool sysDs = Datasource.SystemType != SystemType.TYPE_USER_DEFINED && !sysTimeAutoDs;

                if (byUser && sysDs)
                    throw new Exception("امکان پاک کردن منبع داده سیستمی وجود ندارد");

                // Relations on either side of this source are queued for removal along with their
                // metas. They are saved only at the SaveChanges below.
                var relations = db.tbl_DatasourceInterRelation.Where(m => m.LeftDatasourceId == Id || m.RightDatasourceId == Id).ToList();
                var MetaList = relations.Select(m => m.DatasourceInterRelationMetaId).Distinct().ToList();
                db.tbl_DatasourceInterRelationMeta.RemoveRange(db.tbl_DatasourceInterRelationMeta.Where(m => MetaList.Contains((int)m.Id)).ToList());
                db.tbl_DatasourceInterRelation.RemoveRange(relations);

                // Job removal, chart deletion and table dropping are each best-effort. Their
                // failures are swallowed so the record itself is still removed.
                try
                {
                    JobManager.DropAllDatasourceJobs((long)Datasource.Id);
                }catch(Exception ex) { }
                
                Datasource.tbl_Charts.ToList().ForEach(m =>
                {
                    try { Chart.Delete(m.Id, username, false, null); } catch { }
                });
                // Time sources keep their stored table. Only other sources with a TableName have
                // it dropped.
                if (!string.IsNullOrEmpty(Datasource.TableName) && !sysTimeAutoDs)
                {
                    try
                    {
                        BLL.Process.DataSource.Helper.DeleteTable(Datasource.TableName);
                    }
                    catch (Exception ex) { }
                }
                db.tbl_DataSources.Remove(Datasource);
                db.SaveChanges();
                try
                {
                    // OLAP cleanup runs after the row has been saved as removed, and it gets the
                    // detached entity.
                    OlapHelper.DeleteTableWithProcess(db, Datasource);
                }
                catch(Exception ex) { }

                // Finds automatic time sources whose formDetail JSON has datasource equal to this
                // Id and type 'time-datasource-auto'. Each one is deleted recursively through the
                // overload that opens its own context.
                List<long> timeDatasources = db.Database.SqlQuery<long>($@"
                           select id from dbo.tbl_DataSources 
                           where SystemType = {SystemType.TYPE_TIME_AUTOMATIC} and
                                 json_value(formDetail,'$.datasource') = {Id} and
                                 json_value(formDetail, '$.type') = 'time-datasource-auto'").ToList();
                timeDatasources.ForEach(time =>
                {
                    DeleteDataSource((int)time, username, byUser, routeInfo);
                });
            }

            // 0 when nothing was found, so the permission query and the log entry still get a
            // usable id.
            long dsid = Datasource?.Id ?? 0;
            var permissionsOnDS = db.security_PermissionsInRoles.Where(r => r.ObjectId == dsid && r.ObjectType == (int)Security.Permissions.Types.DataSource).ToList();
            if (permissionsOnDS != null)
            {
                foreach (var pm in permissionsOnDS)
                    db.security_PermissionsInRoles.Remove(pm);
                db.SaveChanges();
            }

            // Logs the deleted record's fields. Every field is null when the source was not found.
            Log.LogManager.Instance.Log(routeInfo, "Datasources", "Delete", "Ok", dsid.ToString(), new
            {
                dsid = dsid,
                name = Datasource?.Name,
                detail = Datasource?.Detail,
                owner = Datasource?.Owner,
                autoRefresh = Datasource?.AutoReresh,
                createDate = Datasource?.CreateDate,
                lastRefresh = Datasource?.LastRefresh,
                metainfo = Datasource?.MetaInfo,
                modelType = Datasource?.ModelType,
                systemType = Datasource?.SystemType
            }, db);

            return Datasource;
        }
        /// <summary>
        /// try handle impersonate if user logged in from another server
        /// </summary>
        /// <param name="user">username in format of "\\username"</param>
        /// <param name="pass">password</param>
        public static void GetImpersonateConnection(string user, string pass)
        {
            var userSplitted = user.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
            string domain = "";
            string userName = "";
            if(userSplitted != null && userSplitted.Length == 1)
                userName = userSplitted[0];
            if (userSplitted != null && userSplitted.Length == 2)
            {
                domain = userSplitted[0];
                userName = userSplitted[1];
            }
            AnalysisHelper.LoginToRemoteComputer loginToRemoteComputer = new AnalysisHelper.LoginToRemoteComputer();
            loginToRemoteComputer.Authentication(userName, domain, pass);
        }

        /// <summary>
        /// Runs the model's MDX query and returns it as comma-separated text. The connection
        /// language comes from the user named in model.Username, while the variable values come
        /// from the username parameter. The query needs at least two axes and at least one tuple on
        /// axis 1.
        /// </summary>
        public static string getMdxResult(BLL.Process.DataSource.DataSourceAddMsOlap model, string username)
        {
            GetImpersonateConnection(model.Username, model.Password);
            var user = BLL.Security.Users.getUserByUsername(model.Username);
            var userModel = new BLL.Security.Users.EditUserModel(user);
            using AdomdConnection con = new AdomdConnection(model.GetConnectionString(userModel.Lang));
            con.Open();
            AdomdCommand cmd = con.CreateCommand();
            // The substituted query is also written back into model.Query, so the caller sees the
            // final text.
            cmd.CommandText = model.Query = ValidateQueryGloabalVariables(model.Query, username);
            CellSet res = cmd.ExecuteCellSet();
            var sb = new StringBuilder();

            TupleCollection rows = res.Axes[0].Set.Tuples;
            TupleCollection column = res.Axes[1].Set.Tuples;
            // The header row starts with the level captions of the first axis-1 tuple. A level
            // captioned "(All)" is shown by its hierarchy caption instead.
            foreach (Member column1 in column[0].Members)
            {
                string caption = ("(All)".Equals(column1.ParentLevel.Caption) ? column1.ParentLevel.ParentHierarchy.Caption : column1.ParentLevel.Caption);
                sb.Append(caption + ",");
            }
            // Then it adds the member captions of each axis-0 tuple. Removing the last comma and
            // appending a new one keeps exactly one separator between tuples.
            for (int i = 0; i < rows.Count; i++)
            {
                foreach (Member x in rows[i].Members)
                {
                    sb.Append(x.Caption + ",");
                }
                sb.Remove(sb.Length - 1, 1);
                sb.Append(",");
            }

            sb.Remove(sb.Length - 1, 1);
            sb.AppendLine();
            // One line per axis-1 tuple: its member captions followed by the cell value at (axis-0
            // j, axis-1 i). With axis-0 tuples 2023 and 2024, axis-1 tuples A and B, and level
            // "Product", the output is "Product,2023,2024", then "A,v,v" and "B,v,v". Captions and
            // values are not quoted.
            for (int i = 0; i < column.Count; i++)
            {
                foreach (Member row in column[i].Members)
                {
                    sb.Append(row.Caption + ",");
                }
                sb.Remove(sb.Length - 1, 1);
                sb.Append(",");
                for (int j = 0; j < rows.Count; j++)
                {
                    sb.Append(res[j, i].Value?.ToString() + ",");
                }
                sb.Remove(sb.Length - 1, 1);
                sb.AppendLine();
            }
            var cubes = con.Cubes;
            return sb.ToString();
        }
        /// <summary>
        /// SQL approves data querying operations on these tables.
        /// if user is an admin but these tables are requested to return data, the request will be denied!
        /// </summary>
        /// <param name="q"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public static bool HasPermissionToQuery(string q, string username)
        {

            // Each pattern matches the name anywhere in the text, ignoring case, including inside
            // comments, strings or longer names. "SELECT * FROM Security_UsersInRoles" matches
            // both the first and the third pattern.
            if (Regex.IsMatch(q, ".*security_Users.*", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(q, ".*security_PermissionsInRoles.*", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(q, ".*security_UsersInRoles.*", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(q, ".*security_Roles.*", RegexOptions.IgnoreCase))
            {
                throw new UserErrorException("دسترسی غیر مجاز به جدولها");
            }
            return true;

        }
        /// <summary>
        /// Runs a SQL query and returns every row as strings, with column names as the first row
        /// when WithColumnName is set. The permission check and the impersonation are both
        /// optional. Any failure after the connection is created is rethrown as UserErrorException.
        /// </summary>
        public static List<List<string>> GetTableResultOfQuery(string ConnectionString, string Query, string username, bool WithColumnName = false, int topCount = -1, bool NeedImpersonate = false, string user = "", string pass = "", bool securityCheck = false)
        {
            if (securityCheck)
            {
                HasPermissionToQuery(Query, username);
            }
            if (NeedImpersonate)
            {
                GetImpersonateConnection(user, pass);
            }
            SqlConnection con = new SqlConnection(ConnectionString);
            try
            {
                Query = ValidateQueryGloabalVariables(Query, username);
                con.Open();
                var com = con.CreateCommand();
                com.CommandTimeout = 0;
                // SET ROWCOUNT caps the rows for this batch and then resets to 0. topCount 100
                // gives "SET ROWCOUNT  100;", the query, then ";SET ROWCOUNT 0;". -1 means no cap.
                if (topCount != -1)
                    com.CommandText = "SET ROWCOUNT  " + topCount.ToString() + ";\n" + Query + "\n ;SET ROWCOUNT 0; \n";
                else
                    com.CommandText = Query;
                var reader = com.ExecuteReader();
                var tbl = new List<List<string>>();
                try
                {
                    List<string> row = new List<string>();
                    if (WithColumnName)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                            row.Add(reader.GetName(i));
                        tbl.Add(row);
                    }
                    // Values go through ToString, so database NULLs come out as empty strings.
                    // Only the first result set is read.
                    while (reader.Read())
                    {
                        row = new List<string>();
                        for (int i = 0; i < reader.FieldCount; i++)
                            row.Add(reader[i].ToString());
                        tbl.Add(row);
                    }
                }
                finally
                {
                    reader.Close();
                }

                con.Close();

                return tbl;
            }
            catch (Exception ex)
            {
                con.Close();
                throw new UserErrorException(ex);
            }
        }
        /// <summary>
        /// Returns only the column names of a query. SchemaOnly reads result metadata without
        /// reading rows. Impersonation, when requested, uses empty credentials.
        /// </summary>
        public static List<string> GetColumnListOfQuery(string ConnectionString, string Query, string username, bool NeedImpersonate)
        {
            if (NeedImpersonate)
                GetImpersonateConnection("", "");
            SqlConnection con = new SqlConnection(ConnectionString);
            try
            {
                Query = ValidateQueryGloabalVariables(Query, username);
                con.Open();
                var com = con.CreateCommand();
                com.CommandText = Query;
                com.CommandTimeout = 0;
                var reader = com.ExecuteReader(CommandBehavior.SchemaOnly);
                var schemaTable = reader.GetSchemaTable();
                var columns = schemaTable.AsEnumerable().Select(n => n["ColumnName"].ToString()).ToList();
                con.Close();

                return columns;
            }
            catch (Exception ex)
            {
                con.Close();
                throw new UserErrorException(ex);
            }
        }
        /// <summary>
        /// Same row reading as GetTableResultOfQuery, but each row is written through getCsvLine.
        /// Open and execute errors are not wrapped here, so callers get the raw exception.
        /// </summary>
        public static string GetCsvOfQuery(string ConnectionString, string Query, string username, bool WithColumnName = false)
        {
            SqlConnection con = new SqlConnection(ConnectionString);
            StringBuilder tbl = new StringBuilder();
            Query = ValidateQueryGloabalVariables(Query, username);
            con.Open();
            var com = con.CreateCommand();
            com.CommandTimeout = 0;
            com.CommandText = Query;
            var reader = com.ExecuteReader();
            try
            {
                List<string> row = new List<string>();
                if (WithColumnName)
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                        row.Add(reader.GetName(i));

                    tbl.Append(getCsvLine(row));
                }
                while (reader.Read())
                {
                    row = new List<string>();
                    for (int i = 0; i < reader.FieldCount; i++)
                        row.Add(reader[i].ToString());
                    tbl.Append(getCsvLine(row));
                }
            }
            finally
            {
                reader.Close();
            }
            con.Close();
            return tbl.ToString();
        }
        /// <summary>
        /// Same quoting rule as ConvertListToCsv, except that a quoted CRLF becomes "\n" rather
        /// than "##". x\r\ny gives "x\ny" in quotes.
        /// </summary>
        public static string getCsvLine(List<string> line)
        {
            var value0 = line.Select(c =>
            {
                if (c.Contains(",") || c.Contains("\"") || c.Contains("\n"))
                    return "\"" + c.Replace("\"", "\"\"").Replace("\r\n", "\n") + "\"";
                else
                    return c;
            });
            var value = value0.ToArray();
            return string.Join(",", value) + Environment.NewLine;
        }

        /// <summary>
        /// Reads one sheet into string rows, with the column names as the first row. The file type
        /// comes from the extension of name, not of savedFileName. Any extension other than .xls or
        /// .xlsx adds no Extended Properties and no Data Source.
        /// </summary>
        public static List<List<string>> getListOfExcelSheet(string savedFileName, string sheetName, int maxCount = -1, string AceProvider = "12", string name = "")
        {
            // AceProvider "12" gives "Microsoft.ACE.OLEDB.12.0".
            string connectionString = "Provider=Microsoft.ACE.OLEDB." + AceProvider + ".0;";
            if (Path.GetExtension(name).ToLower().Trim() == ".xls")
            {
                // HDR=YES takes column names from the sheet's first row. IMEX=1 with
                // ImportMixedTypes=Text reads mixed columns as text, and types are guessed from
                // the first 1000 rows.
                connectionString += "Extended Properties='Excel 8.0;HDR=YES;Imex=1;ImportMixedTypes=Text;TypeGuessRows=1000;';Data Source=" + savedFileName + ";";
            }
            else if (Path.GetExtension(name).ToLower().Trim() == ".xlsx")
            {
                connectionString += "Extended Properties='Excel 12.0 Xml;HDR=YES;Imex=1;ImportMixedTypes=Text;TypeGuessRows=1000;';Data Source=" + savedFileName + ";";
            }
            OleDbConnection conn = new OleDbConnection(connectionString);
            conn.Open();
            DataTable schemaTable = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
            var Data = new List<List<string>>();
            // maxCount 10 gives "select TOP 10 * from [Sheet1$]". -1 leaves out TOP. The cap
            // counts data rows only, not the header.
            var command = new OleDbCommand(string.Format("select {1} * from [{0}$]", sheetName, (maxCount > -1 ? "TOP " + maxCount.ToString() : ""))) { Connection = conn };
            OleDbDataAdapter myAdapter = new OleDbDataAdapter(command);
            DataTable t = new DataTable();
            try
            {
                myAdapter.Fill(t);
            }
            catch (Exception ex)
            {
                throw new UserErrorException(ex);
            }
            finally
            {
                conn.Close();
            }
            var r = new List<string>();
            foreach (DataColumn column in t.Columns)
                r.Add(column.ColumnName);
            Data.Add(r);
            foreach (DataRow row in t.Rows)
            {
                r = new List<string>();
                for (int i = 0; i < t.Columns.Count; i++)
                {
                        string val = row[i].ToString();
                        r.Add(val);
                }
                Data.Add(r);
            }
            conn.Close();
            return Data;
        }
        /// <summary>
        /// this function sets the query's global varibles which involve username 
        /// example of the global variables that involve username, is the permission based variables when you are filtering datasource.
        /// default values of some items of the permitted global variables are placed in usersDetail table.
        /// </summary>
        /// <param name="query"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public static string ValidateQueryGloabalVariables(string query, string username)
        {
            // Loads user data only when the query has a placeholder and a username is given.
            // Otherwise the query comes back unchanged.
            if (!hasVariablePattern(query))
                return query;
            if (string.IsNullOrEmpty(username))
                return query;
            var user = BLL.Security.Users.getUserByUsername(username);
            var u1 = BLL.Security.Users.GetUserProperties(user, true);
            var u2 = BLL.Security.Users.UsersDetail.GetUserGlobalVariables(username);
            return ValidateQueryGloabalVariablesImp(query, u1, u2);
        }
        public static string ValidateQueryGloabalVariablesImp(string query, List<Security.UsersProperty> userProps, List<Security.UsersProperty> userGvs)
        {
            if (!hasVariablePattern(query))
                return query;
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            var vars = new List<Security.UsersProperty>();
            vars.AddRange(userProps);
            vars.AddRange(userGvs);

            // Lookup ignores case, and an unknown name throws. Values ["Tehran", "O'Neil"] give
            // N'Tehran', N'O''Neil'. A null value gives N''.
            query = Regex.Replace(query, @"{{([^}]*?)}}", (match =>
            {
                string name = match.Groups[1].ToString();
                var p = vars.FirstOrDefault(m => m.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase));
                if (p == null)
                    throw new Exception("متغیری با نام  <b>" + name + "</b> برای شما تعریف نشده است. لطفا موضوع را با مدیر سیستم در میان بگذارید.");
                return string.Join(", ", p.Value.Select(m => "N'" + (m ?? "").Replace("'", "''") + "'").ToList());
            }));
            // Output is built from the text between matches. A match that is skipped without
            // moving startIndex stays in the output verbatim.
            Regex rgx = new Regex(@"@v{([^}]*)}", RegexOptions.IgnoreCase);
            string res1 = "";
            var match = rgx.Match(query);
            int startIndex = 0;
            while (match.Success)
            {
                var g0 = match.Groups[1];
                if (string.IsNullOrEmpty(g0.Value))
                {
                    match = match.NextMatch();
                    continue;
                }
                // The parts are split on '&', and "%26" in any part stands for a literal '&'. The
                // wrapper defaults to "###", meaning the bare value. Without a joiner only the
                // first value is used. The index must parse as an int.
                var variable = g0.Value.Split('&');
                string name = variable.Length > 0 ? variable[0] : "";
                name = name.Replace("%26", "&");
                string wrapper = variable.Length > 1 && variable[1] != "" ? variable[1] : "###";
                wrapper = wrapper.Replace("%26", "&");
                string joiner = variable.Length > 2 ? variable[2] : null;
                joiner = joiner?.Replace("%26", "&");
                string indexOf = variable.Length > 3 ? variable[3] : null;
                indexOf = indexOf?.Replace("%26", "&");
                int indexOfInt = -1;
                if (!string.IsNullOrEmpty(indexOf))
                    int.TryParse(indexOf, out indexOfInt);
                var globalVariable = db.tbl_GlobalVariables.Where(n => n.Name.Equals(name)).FirstOrDefault();
                if(globalVariable == null)
                {
                    // An unknown name that contains a digit is left in place as written. Any other
                    // unknown name throws.
                    if(Regex.IsMatch(name, @"\d+"))
                    {
                        match = match.NextMatch();
                        continue;
                    }
                    throw new UserErrorException("متغیر " + name + " در سیستم تعریف نشده است");
                }
                if (globalVariable != null)
                {
                    // User values for a global variable are keyed by the variable's Id, compared
                    // with case, not by its name.
                    name = globalVariable.Id.ToString();
                }
                res1 += query.Substring(startIndex, match.Index - startIndex);


                var p = vars.Where(m => m.Key.Equals(name)).FirstOrDefault();
                List<string> value;
                // Value source order: the user's own list, then the variable's Value JSON, then
                // its DefaultValue JSON, then no values.
                if (p?.Value != null)
                {
                    value = p.Value;
                }
                else
                {
                    if (!string.IsNullOrEmpty(globalVariable.Value))
                    {
                        value = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(globalVariable.Value);
                    }
                    else if (!string.IsNullOrEmpty(globalVariable.DefaultValue))
                    {
                        value = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(globalVariable.DefaultValue);
                    }
                    else value = new List<string>();
                }
                // A leading "[index-N]" or "[calc-N]" tag is stripped before the value is put in
                // the wrapper. "@v{Region&'###'&,}" with values ["N", "S"] gives 'N','S'. Adding
                // "&1" gives only 'S'.
                var args = value.Select(i => wrapper.Replace("###", Regex.Replace(i, @"^\[(index|calc)-\d+\]", "")))
                                .ToList();
                // An index outside the value range, or one that fails to parse, is ignored, and
                // all values are kept.
                if(indexOfInt >= 0 && indexOfInt < args.Count)
                {
                    args = new List<string> { args[indexOfInt] };
                }
                // With no values the placeholder becomes an empty string.
                var res11 = args.Count > 0 ? (joiner == null ? args.FirstOrDefault() : string.Join(joiner, args)) : "";
                res1 += res11;
                

                startIndex = match.Index + match.Length;
                match = match.NextMatch();
            }
            res1 += query.Substring(startIndex, query.Length - startIndex);
            return res1;
        }
        public static bool hasVariablePattern(string query)
        {
            if (string.IsNullOrEmpty(query))
                return false;
            bool globalVariable = Regex.IsMatch(query, ".*@v{([^}]*?)}.*");
            bool variable = Regex.IsMatch(query, @".*{{([^}]*?)}}.*");
            return variable || globalVariable;
        }
        public static List<long> GetGloabalVariablesInQuery(string query)
        {
            List<long> result = new List<long>();
            if (string.IsNullOrEmpty(query))
                return null;
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            var globalVariables = db.tbl_GlobalVariables.ToList();

            Regex rgx = new Regex(@"@v{([^}]*)}", RegexOptions.IgnoreCase);
            var match = rgx.Match(query);
            while (match.Success)
            {
                var g0 = match.Groups[1];
                if (string.IsNullOrEmpty(g0.Value))
                {
                    match = match.NextMatch();
                    continue;
                }
                var variable = g0.Value.Split('&');
                string name = variable.Length > 0 ? variable[0] : "";
                name = name.Replace("%26", "&");
                var globalVariable = db.tbl_GlobalVariables.Where(n => n.Name.Equals(name)).FirstOrDefault();
                if (globalVariable == null)
                {
                    if (Regex.IsMatch(name, @"\d+"))
                    {
                        match = match.NextMatch();
                        continue;
                    }
                    throw new UserErrorException("متغیر " + name + " در سیستم تعریف نشده است");
                }
                var globalV = globalVariables.Where(n => n.Name.Equals(name)).FirstOrDefault();
                if (globalV != null)
                {
                    result.Add(globalV.Id);
                }
                match = match.NextMatch();
            }
            return result;
        }
        /// <summary>
        /// Clears the query cache of the data source and of every data source related to it, each
        /// once. It then logs the list it built.
        /// </summary>
        public static async Task ClearCache(int id , BLL.Log.LogManager.RouteInfo ri)
        {
            using DashboardAppDataEntities db = new DashboardAppDataEntities();

            List<int> datasources = new List<int>();
            datasources.AddRange(DatasourceColumnsInterRelation.GetInstance().GetRelatedDatasourceNew(id).ToList());
            datasources.Add(id);
            datasources.Distinct().ToList().ForEach(x =>
            {
                QueryCache.ClearCache(x);
            });
            await Log.LogManager.Instance.LogAsync(ri, "Datasources", "clearCache", "Ok", null, JsonConvert.SerializeObject(new
            {
                datasources = datasources
            }));
        }

        /// <summary>
        /// Copies a data source under a new name, with a new 32-character UniqueId, the calling
        /// user as owner, and no refresh time. The Id must exist. The sign is computed after every
        /// field is set, just before saving.
        /// </summary>
        public static tbl_DataSources Clone(long Id, BLL.Log.LogManager.RouteInfo routeInfo)
        {
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            var datasource = db.tbl_DataSources.Find(Id);
            var newItem = new EDMs.tbl_DataSources();
            newItem.AutoReresh = datasource.AutoReresh;
            newItem.Detail = datasource.Detail;
            newItem.LastRefresh = null;
            newItem.Name = "تکرار " + datasource.Name;
            newItem.PackageId = datasource.PackageId;
            newItem.Schema = datasource.Schema;
            newItem.Trash = datasource.Trash;
            newItem.Type = datasource.Type;
            newItem.UniqueId = CommonUtils.RandomString(32, true, true, false);
            newItem.Owner = (int?)BLL.Security.Users.getUserByUsername(routeInfo.username)?.Id;
            var type = datasource.Type;
            // With only a default case, every type gets no table and an empty schema, so the
            // copied Schema is overwritten and the clone has to be built again.
            switch (type)
            {
                default:
                    newItem.TableName = null;
                    newItem.Schema = "";
                    break;
            }
            db.tbl_DataSources.Add(newItem);
            newItem.Sign = Security.Integrity.Instance.CalcSign(newItem);
            db.SaveChanges();
            return newItem;
        }
        /// <summary>
        /// Replaces the refresh job only when AutoReresh is -1, or when a partition is given and
        /// AutoReresh is -2. Otherwise it does nothing. The job name is a fixed prefix plus the
        /// data source id, and partition 3 adds "_Partition_3". The new job guid is saved back into
        /// the stored schedule JSON.
        /// </summary>
        public static void SaveSchedule(long datasourceId, string newSchedule, string link, string curlPath, int partition = -1)
        {
            var db = new DashboardAppDataEntities();
            var datasource = db.tbl_DataSources.Find(datasourceId);
            bool needSchedule = datasource.AutoReresh == -1 || ((partition != -1 && datasource.AutoReresh == -2));
            JavaScriptSerializer js = new JavaScriptSerializer();
            if (needSchedule)
            {
                var schedule = js.Deserialize<JobManager.ScheduleInfo>(newSchedule);
                // The old job is found through the guid carried in the incoming schedule JSON.
                JobManager.DropJobByGuid(schedule.jobGuid);
                var guid = JobManager.Createjob("SolmerioDatasourceRefresh_" + datasource.Id.ToString() + (partition < 0 ? "" : "_Partition_" + partition.ToString()), schedule, curlPath, link);
                schedule.jobGuid = guid;
                datasource.Schedule = js.Serialize(schedule);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Always drops the old job first. A null schedule then returns Guid.Empty and creates no
        /// new job.
        /// </summary>
        public static System.Guid DropAndSaveSchedule_v2(string name, JobManager.ScheduleInfo schedule, Guid? oldJob , string link, string curlPath)
        {
            JobManager.DropJobByGuid(oldJob);
            if (schedule == null) return System.Guid.Empty;
            var guid = JobManager.Createjob(name, schedule, curlPath, link);
            return guid;
        }

        /// <summary>
        /// Result of DeleteRelation: the removed items, their names, and one error text for each id
        /// that failed.
        /// </summary>
        public class DeleteItemInfo
        {
            public List<PackageInfoModel.Item> deleted { get; set; }
            public List<string> deletedNames { get; set; }
            public List<string> errors { get; set; }
        }
    }
}
