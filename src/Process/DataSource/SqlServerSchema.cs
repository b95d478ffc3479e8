/*
 * Copies the result of a user-defined SQL Server query into a table in the application's own
 * database. The load can be split into partitions, paged loops or interval fetches. The
 * constructor resolves the query, the settings and the application database collation. GetSchema
 * opens the source connection, runs the query and keeps both the column schema and the still-open
 * reader in Schema and mReader. CreateTableAndSaveData then creates the destination table, deletes
 * old rows, bulk-copies from that reader or from fresh readers, aligns collations and rebuilds
 * indexes. The partitioned path uses Schema and QueryCollation without a null check, so GetSchema
 * must run before it.
 */
using BLL.ApplicationLicense;
using EDMs;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using static BLL.Log.LogManager;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// One instance serves one load; Dispose closes the reader and source connection that GetSchema
    /// leaves open.
    /// </summary>
    public class SqlServerSchema : IGetSchema, IDisposable
    {
        /// <summary>
        /// Checkpoint labels with milliseconds elapsed on Timer, appended during GetSchema and
        /// CreateTableAndSaveData and written to the debug log when a load ends.
        /// </summary>
        public List<string> TimerList { get; set; } = new List<string>();
        public Stopwatch Timer { get; set; }
        /// <summary>
        /// Index of the partition whose query mReader currently holds; -1 until GetSchema reads a
        /// partitioned source. RefreshPart reuses mReader only when this equals the partition it
        /// reloads.
        /// </summary>
        private int getSchemaReaderIndex = -1;
        /// <summary>
        /// Name of the int column appended to partitioned tables; each row carries the index of the
        /// partition it came from, which RefreshPart uses to delete and reload one partition.
        /// </summary>
        public const string SOLMERIO_PARTITION_NUMBER_FIELD = "solmerio_partition_number";
        private string ConnectionString;
        private string Query;
        private string Username;
        private System.Data.IsolationLevel IsolationLevel;
        /// <summary>
        /// Reader opened by GetSchema and left open so its rows can be bulk-copied later without
        /// running the query a second time; closed by RefreshPart after use or by Dispose.
        /// </summary>
        private SqlDataReader mReader;
        private DataSourceAddMsOlap model;
        private DataTable Schema;
        private SqlConnection source;
        /// <summary>
        /// Collation chosen in GetSchema from CollationDefault; used for the created table and
        /// compared with SourceCollation in RefreshPart.
        /// </summary>
        private string QueryCollation;
        /// <summary>
        /// Selector read by GetSchema: 2, 3 and 4 pick fixed collation names, while 1 and any other
        /// value read the source database's collation.
        /// </summary>
        private int CollationDefault;
        private bool ForceRefresh;
        /// <summary>
        /// When set, only this partition is refreshed and GetSchema builds its query from it; null
        /// lets each partition follow its own schedule, with index 0 used for the schema.
        /// </summary>
        private int? PartitionIndex;
        /// <summary>
        /// Restarted just before rows are loaded; its elapsed time becomes the interval history
        /// duration, separate from Timer.
        /// </summary>
        Stopwatch mTimer;
        /// <summary>
        /// Collation of the application's own database, read in the constructor; ChangeCollation
        /// converts loaded text columns to it.
        /// </summary>
        private string SourceCollation;
        /// <summary>
        /// Non-null only for interval fetches; its presence adds the _IntervalId column and the
        /// history bookkeeping in CreateTableAndSaveData.
        /// </summary>
        private IntervalFetchParameter intervalFetchParameter;
        /// <summary>
        /// True when the model enables a fetch loop, so the query runs page by page with @{limit}
        /// and @{offset} substituted.
        /// </summary>
        public bool hasLoop;
        private int timeout;
        /// <summary>
        /// Stays default, which never cancels, unless setCancellationToken is called before the
        /// load methods.
        /// </summary>
        private CancellationToken cancellationToken;
        private tbl_DataSources datasource;
        /// <summary>
        /// Query text after partition formula substitution in GetSchema; the fetch loop checks and
        /// pages this text, while Query itself stays unchanged.
        /// </summary>
        private string tempQ;

        /// <summary>
        /// Resolves what the load needs up front: connection string, stored data source row, query
        /// with global variables and interval patterns replaced, isolation level, and the
        /// application database collation. It queries the application database twice but does not
        /// touch the source database.
        /// </summary>
        public SqlServerSchema(DataSourceAddMsOlap model, string sessionUser, bool forceRefresh = false, int? partitionIndex = null,IntervalFetchParameter mIntervalFetchParameter =null)
        {
            mTimer = new Stopwatch();
            mTimer.Start();
            Timer = Stopwatch.StartNew();
            this.intervalFetchParameter = mIntervalFetchParameter;
            this.model = model;
            ConnectionString = model.GetConnectionString();
            using (DashboardAppDataEntities mw = new DashboardAppDataEntities())
            {
                // Kept in datasource for log lines; CreateTableAndSaveData reloads it from its own
                // context later.
                datasource = mw.tbl_DataSources.Find(model.Id);
            }
            // Global variables are resolved for sessionUser before any other substitution.
            Query = DataSources.ValidateQueryGloabalVariables(model.Query, sessionUser);
            // Interval fetches rewrite the query with the interval's pattern values before
            // anything else sees it.
            if (mIntervalFetchParameter != null)
            {
                Query = mIntervalFetchParameter.replacePatterns(Query);
            }
            Username = sessionUser;
            // Maps the model's stored integer to System.Data.IsolationLevel; any value not matched
            // falls back to Unspecified.
            IsolationLevel =
                model.IsolationLevel == (int)DataSource.IsolationLevel.ReadCommitted ? System.Data.IsolationLevel.ReadCommitted :
                model.IsolationLevel == (int)DataSource.IsolationLevel.ReadUnCommitted ? System.Data.IsolationLevel.ReadUncommitted :
                model.IsolationLevel == (int)DataSource.IsolationLevel.Chaos ? System.Data.IsolationLevel.Chaos :
                model.IsolationLevel == (int)DataSource.IsolationLevel.Serializable ? System.Data.IsolationLevel.Serializable :
                model.IsolationLevel == (int)DataSource.IsolationLevel.RepeatableRead ? System.Data.IsolationLevel.RepeatableRead :
                model.IsolationLevel == (int)DataSource.IsolationLevel.Snapshot ? System.Data.IsolationLevel.Snapshot : System.Data.IsolationLevel.Unspecified;
            CollationDefault = model.CollationDefault;
            ForceRefresh = forceRefresh;
            PartitionIndex = partitionIndex;

            // Reads the collation of the application database, the destination, not of the source;
            // CommandTimeout 0 means no time limit.
            using (var ctx = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString))
            {
                ctx.Open();
                SqlCommand mCommand = new SqlCommand("select DATABASEPROPERTYEX(db_name(),'collation')", ctx);
                mCommand.CommandTimeout = 0;
                SourceCollation = mCommand.ExecuteScalar().ToString();
                ctx.Close();
            }
            TimerList.Add($"init={Timer.ElapsedMilliseconds}");
            // Missing fetchLoop settings count as no loop.
            this.hasLoop = model.fetchLoop?.enable ?? false;
            timeout = CommonUtils.AppSettings.sqlSchemaTimeout();

        }

        /// <summary>
        /// Builds a diagnostic string from the caller's file path and line, filled in by the
        /// caller-info attributes, plus the managed thread id and the current Windows identity
        /// name.
        /// </summary>
        static string ShowIdentity(
            [System.Runtime.CompilerServices.CallerMemberName] string callerName = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = -1,
            [System.Runtime.CompilerServices.CallerFilePath] string filePath = "")
        {
            return $"{filePath}({lineNumber}): {new
            {
                Tid = System.Threading.Thread.CurrentThread.ManagedThreadId,
                WinIdentity = System.Security.Principal.WindowsIdentity.GetCurrent().Name
            }}";
        }
        /// <summary>
        /// Opens the source connection and runs the query once to get its column schema, leaving
        /// the reader open in mReader for the later bulk copy. Partitioned sources (AutoRefresh
        /// "-2") use the query of the chosen partition. Unless ForceRefresh is set, they instead
        /// return the schema cached as XML on the data source row; in that case the query is not
        /// run and mReader stays null.
        /// </summary>
        public async Task<DataTable> GetSchema()
        {

            TimerList.Add($"schema1={Timer.ElapsedMilliseconds}");
            var s = Stopwatch.StartNew();
            // With Windows authentication the impersonation helper is called before the connection
            // opens.
            if (model != null && model.Authentication == DataSourceAddMsOlap.Authentication_WINDOWS)
            {
                DataSources.GetImpersonateConnection(model.Username, model.Password);
            }
            this.source = new SqlConnection(ConnectionString);
            // ConfigureAwait(false) lets the rest of the method continue without the captured
            // context.
            await source.OpenAsync(cancellationToken).ConfigureAwait(false);

            // Cases 1 and default both read the source database's collation; cases 2 to 4 force
            // fixed collation names whatever the source uses.
            switch (CollationDefault)
            {
                case 1:
                    SqlCommand mCommand = new SqlCommand("select DATABASEPROPERTYEX(db_name(),'collation')", source);
                    mCommand.CommandTimeout = 0;
                    QueryCollation = mCommand.ExecuteScalar().ToString();
                    break;
                case 2:
                    QueryCollation = "Arabic_CI_AS";
                    break;
                case 3:
                    QueryCollation = "SQL_Latin1_General_CP1256_CI_AS";
                    break;
                case 4:
                    QueryCollation = "Persian_100_CI_AS";
                    break;
                default:
                    SqlCommand command = new SqlCommand("select DATABASEPROPERTYEX(db_name(),'collation')", source);
                    command.CommandTimeout = 0;
                    QueryCollation = command.ExecuteScalar().ToString();
                    break;
            }
            // tempQ starts as the resolved query so the substitutions below leave Query intact;
            // RefreshPart reuses Query for other partitions.
            tempQ = Query;
            // "-2" in AutoRefresh marks a partitioned data source, whose partitions are described
            // by JSON in schedulePartition.
            if (model != null && !string.IsNullOrEmpty(model.AutoRefresh) && model.AutoRefresh.Equals("-2"))
            {
                // License check; throws SolmerioException when partitioning is not licensed.
                if (!ClientLicenseManager.GetInstance(false).License.CanUseDatasourcePartition)
                {
                    throw new SolmerioException("رد دسترسی", "برای استفاده از قابلیت تقسیم کردن باید از «ماژول تقسیم کردن منابع داده بزرگ» استفاده کنید.");
                }

                var js = new JavaScriptSerializer();
                var partitions = js.Deserialize<List<PartitionMetaData>>(model.schedulePartition);
                // Without a PartitionIndex the first partition defines the schema; an index past
                // the end of the list throws from the list indexer.
                getSchemaReaderIndex = PartitionIndex ?? 0;
                if (partitions == null || partitions.Count == 0)
                {
                    throw new SolmerioException("خطا", "حداقل یک قسمت باید تعریف شود");
                }
                PartitionMetaData item = partitions[getSchemaReaderIndex];

                // Each formula k replaces the placeholder @{k}, and a null formula becomes an
                // empty string. Example: formulas ["x > 5", null] turn "where @{0} and @{1}" into
                // "where x > 5 and ".
                if (item.formulas != null)
                {
                    for (int k = 0; k < item.formulas.Count; k++)
                    {
                        string formula = item.formulas[k].formula == null ? "" : item.formulas[k].formula;
                        tempQ = tempQ.Replace("@{" + k + "}", formula);
                    }
                }

                // Cached schema path: the stored XML's SchemaTable is returned as is, skipping the
                // reader and the schema2 timer entry.
                if (!ForceRefresh)
                {
                    using (var cx = new DashboardAppDataEntities())
                    {
                        var ds = cx.tbl_DataSources.Find(model.Id);
                        DataSet ScemaSet = new DataSet();
                        // An empty stored schema falls through to running the query.
                        if (!string.IsNullOrEmpty(ds.Schema))
                        {
                            ScemaSet.ReadXml(new System.IO.StringReader(ds.Schema));
                            Schema = ScemaSet.Tables["SchemaTable"];
                            return Schema;
                        }
                    }
                }
                // Looping queries get limit 1 and offset 1 for this schema run; non-looping
                // queries run unchanged.
                SqlCommand comm = new SqlCommand(replaceLoopParam(tempQ, 1, 1), source) { CommandTimeout = timeout };
                mReader = await comm.ExecuteReaderAsync(cancellationToken);

                // GetSchemaTable gives one row per result column, which
                // Helper.GetCreateTableScript later turns into a table definition.
                Schema = mReader.GetSchemaTable();
            }
            else
            {
                // Non-partitioned path: the same schema run on the whole query.
                SqlCommand comm = new SqlCommand(replaceLoopParam(tempQ, 1, 1), source) { CommandTimeout = timeout };
                mReader = await comm.ExecuteReaderAsync(cancellationToken);

                Schema = mReader.GetSchemaTable();
            }
            TimerList.Add($"schema2={Timer.ElapsedMilliseconds}");
            return Schema;
        }

        /// <summary>
        /// Substitutes @{limit} and @{offset} only when the loop is enabled; otherwise the text
        /// comes back unchanged, placeholders included.
        /// </summary>
        private string replaceLoopParam(string tempQ, int limit, int offset)
        {
            if (!hasLoop)
            {
                return tempQ;
            }
            var normalquery = tempQ.Replace("@{limit}", limit.ToString())
                .Replace("@{offset}", offset.ToString());

            return normalquery;
        }

        /// <summary>
        /// Loads the destination table TableName in the application database. Partitioned sources
        /// recreate the table and refresh due partitions one at a time, saving each refresh
        /// separately. Other sources run under two transactions, SQL on the destination connection
        /// and EF on the context. They delete old rows, bulk-copy in one pass or in pages, fix
        /// collations, record interval history and then commit. Both paths end by rebuilding
        /// indexes through CreateIndex.
        /// </summary>
        public async Task CreateTableAndSaveData(string TableName, RouteInfo routeInfo)
        {
            TimerList.Add($"CreateTableAndSaveData1={Timer.ElapsedMilliseconds}");
            Debugger.LogString($"###[SqlSchema] Ds={model.Id} call CreateTableAndSaveData");
            // Fixed for the whole call; it decides the extra column, the delete filter and the
            // history updates.
            bool addInterval = intervalFetchParameter != null;
            var stopwatch = Stopwatch.StartNew();
            using (var mw = new DashboardAppDataEntities())
            {
                using (var destination = new SqlConnection(mw.Database.Connection.ConnectionString))
                {
                    await destination.OpenAsync(cancellationToken);
                    // Reloads datasource from the context used for saving; its Id and Name appear
                    // in the log lines below.
                    datasource = mw.tbl_DataSources.Find(model.Id);
                    // GetSchema normally opened source already; this covers calls where it was
                    // never opened or has been closed.
                    if (source == null)
                    {
                        source = new SqlConnection(ConnectionString);
                    }
                    if (source.State != ConnectionState.Open)
                    {
                        if (model != null && model.Authentication == DataSourceAddMsOlap.Authentication_WINDOWS)
                        {
                            DataSources.GetImpersonateConnection(model.Username, model.Password);
                        }
                        await source.OpenAsync(cancellationToken);
                    }
                    TimerList.Add($"CreateTableAndSaveData2={Timer.ElapsedMilliseconds}");
                    if (model != null && !string.IsNullOrEmpty(model.AutoRefresh) && model.AutoRefresh.Equals("-2"))
                    {
                        if (!ClientLicenseManager.GetInstance(false).License.CanUseDatasourcePartition)
                        {
                            throw new SolmerioException("رد دسترسی", "برای استفاده از قابلیت تقسیم کردن باید از «ماژول تقسیم کردن منابع داده بزرگ» استفاده کنید.");
                        }

                        // Forcing every partition only applies when no single partition was
                        // requested. Example: PartitionIndex 2 with ForceRefresh true gives false
                        // here, so only partition 2 reloads.
                        ForceRefresh = PartitionIndex == null && ForceRefresh ? true : false;

                        // Adds the partition-number column to the schema so the create script
                        // includes it; Schema must already come from GetSchema at this point.
                        DataRow SDrow = Schema.NewRow();
                        SDrow["ColumnName"] = SOLMERIO_PARTITION_NUMBER_FIELD;
                        SDrow["IsIdentity"] = "false";
                        SDrow["AllowDBNull"] = "true";
                        SDrow["DataTypeName"] = "int";
                        SDrow["NumericPrecision"] = "53";
                        SDrow["NumericScale"] = "1";
                        SDrow["ColumnSize"] = "17";
                        Schema.Rows.Add(SDrow);

                        TimerList.Add($"CreateTableAndSaveData3={Timer.ElapsedMilliseconds}");
                        // Creates the table with QueryCollation, passing ForceRefresh as the
                        // script's last flag.
                        await new SqlCommand(Helper.GetCreateTableScript(Schema, TableName, false, QueryCollation, ForceRefresh), destination) { CommandTimeout = timeout }
                                        .ExecuteNonQueryAsync(cancellationToken);


                        TimerList.Add($"CreateTableAndSaveData4={Timer.ElapsedMilliseconds}");
                        var js = new JavaScriptSerializer();
                        // Partitions are read again from the JSON, and every one of them is
                        // checked.
                        var partitions = js.Deserialize<List<PartitionMetaData>>(model.schedulePartition);
                        for (int i = 0; i < partitions.Count; i++)
                        {
                            PartitionMetaData item = partitions[i];

                            // Finds the partition's refresh record by data source id and partition
                            // index; null when it has never been refreshed.
                            tbl_Partitions part = mw.tbl_Partitions.Find(model.Id, i);

                            bool refresh = false;
                            // A partition is due when autoRefresh minutes have passed since
                            // LastRefresh, or always when autoRefresh is 0; negative values skip
                            // it. Example: autoRefresh 60 is due 70 minutes after the last refresh
                            // and not due after 30. A missing record uses DateTime.MinValue, so it
                            // is due.
                            if (item.autoRefresh >= 0)
                            {
                                var LastRefresh = part?.LastRefresh ?? DateTime.MinValue;
                                DateTime ltlr = LastRefresh.AddMinutes(item.autoRefresh);
                                refresh = item.autoRefresh != -1 && ((DateTime.Now > ltlr) || item.autoRefresh == 0);
                            }

                            // An explicit PartitionIndex overrides the schedule: exactly that
                            // partition refreshes and no other.
                            if (PartitionIndex != null)
                            {
                                refresh = i == PartitionIndex.Value;
                            }
                            if (refresh || ForceRefresh)
                            {
                                TimerList.Add($"CreateTableAndSaveData4={Timer.ElapsedMilliseconds}");
                                await RefreshPart(i, item, TableName, destination);
                                TimerList.Add($"CreateTableAndSaveData5={Timer.ElapsedMilliseconds}");
                                // Creates the refresh record on the first refresh so later
                                // schedule checks find it.
                                if (part == null)
                                {
                                    part = new tbl_Partitions();
                                    part.DataSourceId = model.Id;
                                    part.PartitionIndex = i;
                                    mw.tbl_Partitions.Add(part);
                                }
                                part.LastRefresh = DateTime.Now;

                                // Clears cached query results for this data source after each
                                // refreshed partition, before saving.
                                QueryCache.ClearCache(model.Id);
                                await mw.SaveChangesAsync(cancellationToken);
                            }

                        }
                    }
                    else
                    {
                        TimerList.Add($"CreateTableAndSaveData6={Timer.ElapsedMilliseconds}");
                        // Both transactions are committed together near the end; an exception
                        // before then leaves both uncommitted.
                        var connectionTransaction = destination.BeginTransaction();
                        var t = mw.Database.BeginTransaction();
                        // Schema is null when this runs without a prior GetSchema. GetSchema then
                        // runs, and a still-null result falls back to the XML stored on the data
                        // source row.
                        if (Schema == null)
                        {
                            await GetSchema();
                            // A non-positive model Id ends the call here without loading anything.
                            if (model.Id <= 0)
                            {
                                return;
                            }
                            if (Schema == null)
                            {
                                var mq = mw.tbl_DataSources.Find(model.Id);
                                DataSet ScemaSet = new DataSet();
                                ScemaSet.ReadXml(new System.IO.StringReader(mq.Schema));
                                Schema = ScemaSet.Tables["SchemaTable"];
                            }
                        }

                        // A query with no columns loads nothing.
                        if (Schema.Rows.Count == 0)
                        {
                            return;
                        }
                        // Interval fetches add a non-null _IntervalId column, filled by
                        // CustomIDataReader with the history row id.
                        if (addInterval)
                        {
                            DataRow SDrow = Schema.NewRow();
                            SDrow["ColumnName"] = "_IntervalId";
                            SDrow["IsIdentity"] = "false";
                            SDrow["AllowDBNull"] = "false";
                            SDrow["DataTypeName"] = "int";
                            SDrow["NumericPrecision"] = "53";
                            SDrow["NumericScale"] = "1";
                            SDrow["ColumnSize"] = "17";
                            Schema.Rows.Add(SDrow);
                        }
                        // The last script flag is false only for an interval fetch that is not the
                        // first one; every other load passes true.
                        var TableQuery = Helper.GetCreateTableScript(Schema, TableName, false, QueryCollation, (!addInterval) || intervalFetchParameter.isFirstTime);
                        TimerList.Add($"CreateTableAndSaveData7={Timer.ElapsedMilliseconds}");
                        await new SqlCommand(TableQuery, destination, connectionTransaction) { CommandTimeout = 0 }.ExecuteNonQueryAsync(cancellationToken);

                        TimerList.Add($"CreateTableAndSaveData8={Timer.ElapsedMilliseconds}");
                        tbl_IntervalFetchHistory history = new tbl_IntervalFetchHistory();
                        // Without an interval, rows come straight from mReader; with one, it is
                        // replaced below by a wrapper that adds the history id.
                        var reader = mReader as IDataReader;
                        if (intervalFetchParameter != null)
                        {
                            // A non-zero Id updates that existing history row; zero adds a new
                            // row.
                            if (intervalFetchParameter.Id != 0)
                            {
                                history = mw.tbl_IntervalFetchHistory.Find(intervalFetchParameter.Id);
                            }
                            else
                            {
                                mw.tbl_IntervalFetchHistory.Add(history);
                            }

                            history.DatasourceId = (int)model.Id;
                            history.ExecuteDate = intervalFetchParameter.execTime;
                            // Provisional value; replaced with mTimer's elapsed time once the load
                            // finishes.
                            history.Duration = 123;
                            history.From = intervalFetchParameter.from;
                            history.To = intervalFetchParameter.to;
                            // Saving here gives a new history row its Id, which the reader
                            // wrapper, the delete filter and the OLAP partition below all use.
                            mw.SaveChanges();
                            reader = new CustomIDataReader(mReader, history.Id);
                            BLL.Log.LogManager.Instance.Log(routeInfo, nameof(SqlServerSchema), "IntervalFetchHistory"
                                , "Ok", this.model.Name, new { history, this.model.Id, this.model.Name });
                        }
                        else
                        {
                            // A load without an interval discards all interval history rows of
                            // this data source.
                            var datasSets = mw.tbl_IntervalFetchHistory.Where(m => m.DatasourceId == (int)model.Id);
                        mw.tbl_IntervalFetchHistory.RemoveRange(datasSets);
                            mw.SaveChanges();
                            
                        }

                        TimerList.Add($"CreateTableAndSaveData9={Timer.ElapsedMilliseconds}");
                        var where = "";
                        // A repeated interval fetch deletes only rows with that history id; first
                        // interval loads and plain loads empty the whole table. Example: history
                        // Id 42 gives "WHERE _IntervalId = 42".
                        if (addInterval && !intervalFetchParameter.isFirstTime)
                        {
                            where = "WHERE _IntervalId = " + history.Id + "";
                        }

                        var dtime = Stopwatch.StartNew();
                        // Runs inside connectionTransaction, so the delete and the inserts that
                        // follow commit together.
                        await new SqlCommand("DELETE FROM " + Helper.schema + ".[" + TableName + "] " + where, destination, connectionTransaction) { CommandTimeout = 0 }.ExecuteNonQueryAsync(cancellationToken);

                        mTimer = Stopwatch.StartNew();
                        TimerList.Add($"CreateTableAndSaveData10-Delete={Timer.ElapsedMilliseconds}");
                        Debugger.LogString($"###[SqlSchema] Ds={datasource.Id} Delete Duration =  {dtime.ElapsedMilliseconds / 1000} sec");
                        int effectedRows = 0;
                        // A number from 1000000 to 1999998 that tags this load's log lines.
                        Random rnd = new Random();
                        var r = rnd.Next(999999) + 1000000;
                        var session = r.ToString();
                        // Looping load: the query runs repeatedly with a growing offset until a
                        // page returns fewer rows than limit.
                        if (hasLoop)
                        {
                            // Missing loop settings default to limit 100000000 and offset 0.
                            var limit = model.fetchLoop?.limit ?? 100000000;
                            var offset = model.fetchLoop?.offset ?? 0;
                            var maxLoop = CommonUtils.AppSettings.maxDatasourceLoop();
                            var loop = 1;
                            var sw_loop = Stopwatch.StartNew();
                            bool noCountQuery = intervalFetchParameter != null;
                            while (true)
                            {
                                var sw_loop_inner = Stopwatch.StartNew();
                                List<string> timeList = new List<string>();

                                // loop starts at 1 and is checked before each pass, so exactly
                                // maxLoop passes are allowed. Example: maxLoop 3 runs passes 1 to
                                // 3 and throws on the fourth.
                                if ((loop++) > maxLoop)
                                {
                                    throw new Exception($"تعداد اجرا بیش از {maxLoop} دور شده است. پارامتر‌ها را طوری تنظیم کنید که کمتر از این تعداد باشد.");
                                }
                                // Checked on every pass: tempQ must contain both @{limit} and
                                // @{offset}, otherwise an exception is thrown.
                                if (!System.Text.RegularExpressions.Regex.IsMatch(tempQ, @".*\@\{limit\}.*", System.Text.RegularExpressions.RegexOptions.Multiline)
                                    || !System.Text.RegularExpressions.Regex.IsMatch(tempQ, @".*\@\{offset\}.*", System.Text.RegularExpressions.RegexOptions.Multiline))
                                {
                                    throw new Exception("پرس‌وجوی وارد شده حتما باید شامل @{offset} و @{limit} باشد");
                                }
                                timeList.Add($"start={sw_loop_inner.ElapsedMilliseconds / 1000}");
                                var q = replaceLoopParam(tempQ, limit, offset);

                                int beforeCount = 0;
                                // Without an interval, the rows inserted per pass are measured by
                                // counting the destination table before and after; the count query
                                // replaces the command text q.
                                if (!noCountQuery)
                                {
                                    var com3 = new SqlCommand(q, destination, connectionTransaction) { CommandTimeout = timeout };
                                    com3.CommandText = "select Count(*) from [" + TableName + "] with(nolock)";
                                    beforeCount = (int)com3.ExecuteScalar();
                                }

                                timeList.Add($"count-before={sw_loop_inner.ElapsedMilliseconds / 1000}");
                                #region insert bulk
                                int nLimit = limit;
                                int nOffset = offset;
                                // Each page uses its own source connection, opened with
                                // impersonation under Windows authentication and closed after the
                                // bulk copy.
                                var source2 = new SqlConnection(ConnectionString);
                                if (source2.State != ConnectionState.Open)
                                {
                                    if (model != null && model.Authentication == DataSourceAddMsOlap.Authentication_WINDOWS)
                                    {
                                        DataSources.GetImpersonateConnection(model.Username, model.Password);
                                    }
                                    await source2.OpenAsync(cancellationToken);
                                }
                                timeList.Add($"openAsync={sw_loop_inner.ElapsedMilliseconds / 1000}");
                                var nQ = replaceLoopParam(tempQ, nLimit, nOffset);
                                // Interval fetches wrap the page reader so _IntervalId carries the
                                // history id and rows are counted.
                                IDataReader xreader = await new SqlCommand(nQ, source2) { CommandTimeout = timeout }.ExecuteReaderAsync(cancellationToken);
                                if (intervalFetchParameter != null)
                                {
                                    xreader = new CustomIDataReader(xreader, history.Id);
                                }
                                timeList.Add($"ExecuteReader={sw_loop_inner.ElapsedMilliseconds / 1000}");
                                // The bulk copy shares the destination connection and transaction,
                                // so the count queries in that transaction see the rows just
                                // inserted.
                                using (var bc = new SqlBulkCopy(destination, SqlBulkCopyOptions.TableLock, connectionTransaction))
                                {
                                    bc.BulkCopyTimeout = timeout;
                                    bc.DestinationTableName = Helper.schema + "." + TableName;

                                    Debugger.LogString("### start WriteToServerAsync " + datasource.Name);
                                    await bc.WriteToServerAsync(xreader, cancellationToken);
                                    Debugger.LogString("### end WriteToServerAsync " + datasource.Name);
                                }

                                var l = 0;
                                // With an interval the page size comes from the wrapper's GetValue
                                // count instead of count queries.
                                if (noCountQuery)
                                {
                                    l = ((CustomIDataReader)xreader).getRowCount();
                                }
                                timeList.Add($"BulkCopy={sw_loop_inner.ElapsedMilliseconds / 1000}");
                                source2.Close();
                                #endregion

                                var count = 0;
                                if (!noCountQuery)
                                {
                                    var com = new SqlCommand(q, destination, connectionTransaction) { CommandTimeout = timeout };
                                    com.CommandText = "select Count(*) from [" + TableName + "] with(nolock)";
                                    count = (int)com.ExecuteScalar();
                                }
                                timeList.Add($"CountAfter={sw_loop_inner.ElapsedMilliseconds / 1000}");
                                if (!noCountQuery)
                                {
                                    l = count - beforeCount;
                                }
                                // Logs offset, limit, counts, per-step timings and the page query
                                // with its whitespace collapsed.
                                Debugger.LogString($"###[SqlSchema] sid={session} Ds={datasource.Id} offset={offset} limit={limit} beforeCount={beforeCount} afterCount={count} effected={l} loopTime={string.Join(", ", timeList)} Elapsed={sw_loop.ElapsedMilliseconds / 1000} sec query={System.Text.RegularExpressions.Regex.Replace(nQ, @"\s+", " ")}");
                                // A short page ends the loop and sets effectedRows to the total
                                // loaded. Example: limit 1000, offset 0; pass 1 loads 1000 and
                                // offset becomes 1000; pass 2 loads 400, 400 < 1000, so
                                // effectedRows = 1400.
                                if (l < limit)
                                {
                                    effectedRows = l + offset;

                                    Debugger.LogString($"###[SqlSchema] sid={session} Ds={datasource.Id} BREAK");
                                    break;
                                }
                                // Offset advances by the rows actually loaded, not by limit.
                                offset += l;

                            }

                        }
                        else
                        {
                            // Single pass: copies every row from reader with no timeout.
                            using (var bc = new SqlBulkCopy(destination, SqlBulkCopyOptions.TableLock, connectionTransaction))
                            {
                                bc.BulkCopyTimeout = 0;
                                bc.DestinationTableName = Helper.schema + "." + TableName;
                                await bc.WriteToServerAsync(reader, cancellationToken);
                            }
                            // Only the interval wrapper counts rows; a plain load leaves
                            // effectedRows at 0.
                            if (reader is CustomIDataReader)
                            {
                                effectedRows = ((CustomIDataReader)reader).getRowCount();
                            }
                        }
                        TimerList.Add($"CreateTableAndSaveData11={Timer.ElapsedMilliseconds}");
                        // Converts text columns to the application database collation inside the
                        // same transaction.
                        ChangeCollation(destination, TableName, connectionTransaction);
                        TimerList.Add($"CreateTableAndSaveData12={Timer.ElapsedMilliseconds}");

                        // Stores duration and row count, then runs the interval helper's
                        // duplicate-removal script for this history id inside the transaction.
                        if (addInterval)
                        {
                            history.Duration = mTimer.ElapsedMilliseconds;
                            history.EffectedRows = effectedRows;
                            mw.SaveChanges();
                            IntervalFetchHelper.removeDublicatedRowsScript(intervalFetchParameter, TableName, history.Id, destination, connectionTransaction);
                        }
                        TimerList.Add($"CreateTableAndSaveData13={Timer.ElapsedMilliseconds}");
                        // The EF transaction commits before the SQL transaction.
                        t.Commit();
                        connectionTransaction.Commit();
                        TimerList.Add($"CreateTableAndSaveData14={Timer.ElapsedMilliseconds}");

                        // After commit, interval fetches register an OLAP partition for the new
                        // history id.
                        if (addInterval)
                        {
                            OLAP.OlapHelper.AddPartition(this.datasource, routeInfo, history.Id);
                        }
                        TimerList.Add($"CreateTableAndSaveData15={Timer.ElapsedMilliseconds}");
                    }
                    TimerList.Add($"CreateTableAndSaveData16={Timer.ElapsedMilliseconds}");
                    // Runs in both paths after any transaction is committed, on the destination
                    // connection with no transaction.
                    CreateIndex((int)model.Id, destination, null, null, routeInfo);
                    TimerList.Add($"CreateTableAndSaveData17={Timer.ElapsedMilliseconds}");
                    Debugger.LogString($"###[SqlSchema] Ds={datasource.Id} loopTime={string.Join(", ", TimerList)}");
                    return;
                }

            }

        }

        /// <summary>
        /// Reloads partition i: deletes its rows from the destination, gets a reader for that
        /// partition's query, and bulk-copies it. Rows go directly with the partition number
        /// appended, or through a staging table when the two collations differ.
        /// </summary>
        async Task RefreshPart(int i, PartitionMetaData item, string TableName, SqlConnection destination)
        {
            using (var source1 = new SqlConnection(ConnectionString))
            {

                await source1.OpenAsync(cancellationToken);

                // Removes only rows tagged with this partition. Example: table Sales and i 3 give
                // "DELETE FROM <schema>.Sales WHERE solmerio_partition_number = 3".
                string script = string.Format("DELETE FROM " + Helper.schema + ".{0} WHERE {1} = {2}", TableName, SOLMERIO_PARTITION_NUMBER_FIELD, i);
                await new SqlCommand(script, destination) { CommandTimeout = 0 }.ExecuteNonQueryAsync(cancellationToken);
                // The reader from GetSchema is reused only for the partition it was opened for.
                // Any other partition, or a missing reader, reruns Query on source1 with its own
                // formulas substituted.
                if (getSchemaReaderIndex != i || (mReader == null))
                {
                    string query = Query;

                    if (item.formulas != null)
                    {
                        for (int k = 0; k < item.formulas.Count; k++)
                        {
                            string formula = item.formulas[k].formula;
                            query = query.Replace("@{" + k + "}", formula);
                        }

                    }
                    SqlCommand comm = new SqlCommand(query, source1) { CommandTimeout = 0 };
                    mReader = await comm.ExecuteReaderAsync(cancellationToken);
                }

                var t = TableName;
                // Compares the collation chosen for the query with the application database's; any
                // difference routes rows through a staging table.
                bool needChangeCollation = !QueryCollation.Equals(SourceCollation, StringComparison.CurrentCultureIgnoreCase);
                if (needChangeCollation)
                {
                    // Staging table name, for example "Sales_part_3", created from Schema with
                    // QueryCollation.
                    string tableTemp = TableName + "_part_" + i;
                    script = Helper.GetCreateTableScript(Schema, tableTemp, false, QueryCollation, true);
                    t = tableTemp;
                }

                await new SqlCommand(script, destination) { CommandTimeout = 0 }.ExecuteNonQueryAsync(cancellationToken);
                mTimer = Stopwatch.StartNew();
                // The bulk copy opens its own connection from the application connection string
                // instead of using destination.
                using (SqlBulkCopy bc = new SqlBulkCopy(new DashboardAppDataEntities().Database.Connection.ConnectionString, SqlBulkCopyOptions.TableLock))
                {
                    bc.BulkCopyTimeout = 0;
                    bc.DestinationTableName = t;
                    // Direct path: CustomReader appends the partition number as the last column,
                    // and closing it closes mReader too.
                    if (!needChangeCollation)
                    {
                        CustomReader cr = new CustomReader(mReader, i);
                        await bc.WriteToServerAsync(cr, cancellationToken);
                        cr.Close();
                    }
                    else
                    {
                        // Staging path copies the source columns unchanged; the INSERT below adds
                        // the partition number.
                        await bc.WriteToServerAsync(mReader, cancellationToken);
                        mReader.Close();
                    }

                }

                // Converts the staging table's collation, then copies every column except the
                // partition column into the real table, with i as a constant partition number. The
                // staging table is dropped in the same batch.
                if (needChangeCollation)
                {
                    ChangeCollation(destination, t);
                    // Bracketed names of every schema column except the partition column, for the
                    // INSERT column list and the SELECT.
                    List<string> columns = Schema.AsEnumerable().Where(m => !m["ColumnName"].ToString().Equals(SOLMERIO_PARTITION_NUMBER_FIELD)).Select(n => "[" + n["ColumnName"].ToString() + "]").ToList();

                    script = string.Format("INSERT INTO " + Helper.schema + ".{0} WITH(TABLOCK) ({1}, {2}) SELECT {1}, {3} FROM {4} WITH(NOLOCK); DROP TABLE {4};"
                                    , TableName, string.Join(", ", columns), SOLMERIO_PARTITION_NUMBER_FIELD, i, t);
                    await new SqlCommand(script, destination) { CommandTimeout = 0 }.ExecuteNonQueryAsync(cancellationToken);
                }


                source1.Close();
            }
        }


        /// <summary>
        /// Builds and runs one dynamic batch with an ALTER COLUMN for each column of TableName
        /// whose collation differs from SourceCollation. Columns with no collation are skipped,
        /// because comparing NULL never matches. Example: a nullable nvarchar(50) column Name
        /// yields "Alter Table [T] Alter Column [Name]nvarchar (50) Collate &lt;collation&gt;
        /// Null;". A length of -1 yields "(max)".
        /// </summary>
        public void ChangeCollation(SqlConnection destination, string TableName, SqlTransaction connectionTransaction = null)
        {
            var q = @"DECLARE @Q NVARCHAR(MAX) = '';
                                SELECT @Q+='Alter Table [' + TABLE_NAME + '] Alter Column [' + COLUMN_NAME + ']' + DATA_TYPE + ' ' +
                                        ( CASE
                                        WHEN CHARACTER_MAXIMUM_LENGTH IS NULL THEN ''
                                        WHEN CHARACTER_MAXIMUM_LENGTH = -1 THEN '(max)'
                                            ELSE '(' + CAST(CHARACTER_MAXIMUM_LENGTH AS VARCHAR(10)) + ')'
                                        END
                                        ) + ' Collate ' + @Collation + ' ' +
                                                                    ( CASE IS_NULLABLE
                                                                        WHEN 'YES' THEN 'Null'
                                                                        WHEN 'NO' THEN 'Not Null'
                                                                        END
                                                                    ) + ';'
                                  FROM INFORMATION_SCHEMA.COLUMNS
                                  WHERE TABLE_NAME = @TableName
                                    AND COLLATION_NAME <> @Collation;
                                EXEC ( @Q );";
            // Joins the caller's transaction when one is given, which a connection with a pending
            // local transaction requires.
            var com = connectionTransaction == null ? new SqlCommand(q, destination) : new SqlCommand(q, destination, connectionTransaction);
            // A null TableName or SourceCollation is sent as DBNull.
            com.Parameters.AddWithValue("@TableName", (object)TableName ?? DBNull.Value);
            com.Parameters.AddWithValue("@Collation", (object)SourceCollation ?? DBNull.Value);
            com.CommandTimeout = 0;
            com.ExecuteNonQuery();
        }

        /// <summary>
        /// Closes the reader before the connection it reads from; both are null-checked, so this
        /// also runs when GetSchema never did.
        /// </summary>
        public void Dispose()
        {
            if (mReader != null)
            {
                mReader.Close();
            }
            if (source != null && source.State != ConnectionState.Closed)
            {
                source.Close();
            }
        }

        /// <summary>
        /// Rebuilds the indexes of a data source's table in the application database, running
        /// getIndexScript by default. When the data source asks for a column store index, that
        /// script is swapped for one that creates a clustered columnstore index. Nothing runs if
        /// ClusteredColumnStoreIndex already exists. Uses destination and t when given, otherwise
        /// its own connection. Failures are rethrown only for data source Type 0.
        /// </summary>
        public static void CreateIndex(int datasourceId, SqlConnection destination = null, SqlTransaction t = null, System.Data.Entity.DbContextTransaction trans = null, BLL.Log.LogManager.RouteInfo info = null)
        {
            using (var ctx = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString))
            {
                ctx.Open();
                var script = getIndexScript(datasourceId);

                using (DashboardAppDataEntities cx = new DashboardAppDataEntities())
                {
                    tbl_DataSources datasource = cx.tbl_DataSources.Find((long)datasourceId);
                    bool columnStore = false;
                    // Only MSSQL and WebResource data sources read the ColumnStoreIndex option;
                    // every other type keeps the nonclustered script.
                    if (datasource.Type == DataSources.Types.MSSQL)
                    {
                        var dm = new DataSourceAddMsOlap(datasource, info);
                        columnStore = dm.ColumnStoreIndex;
                    }
                    if (datasource.Type == DataSources.Types.WebResource)
                    {
                        columnStore = WebResourceDetail.Decode(datasource.Detail, info).ColumnStoreIndex;
                    }

                    if (columnStore)
                    {
                        // Counts clustered columnstore indexes with that exact name on the data
                        // source's table; a result of 1 returns early.
                        string scriptCheckColumnStore = $@"SELECT count(*) FROM sys.indexes t inner join tbl_DataSources d on t.object_id = OBJECT_ID(d.TableName)
                                       WHERE d.id = {datasourceId} and type_desc = 'CLUSTERED COLUMNSTORE' and t.name = 'ClusteredColumnStoreIndex';";
                        SqlCommand check = null;
                        if (destination != null)
                        {
                            check = new SqlCommand(scriptCheckColumnStore, destination, t);
                        }
                        else
                        {
                            check = new SqlCommand(scriptCheckColumnStore, ctx);
                        }
                        if ((int)check.ExecuteScalar() == 1)
                        {
                            return;
                        }
                        // Drops any clustered columnstore indexes on the table, then drops and
                        // recreates ClusteredColumnStoreIndex; the nonclustered index script does
                        // not run in this case.
                        script = $@"DECLARE @sql NVARCHAR(MAX);
                                    SELECT @sql = (SELECT 'drop index [' + t.name + '] on [{Helper.schema}].[' + d.TableName + '];' FROM sys.indexes t inner join tbl_DataSources d on t.object_id = OBJECT_ID(d.TableName)
                                    WHERE d.id = {datasourceId} and type_desc = 'CLUSTERED COLUMNSTORE' for xml path('')) ;
                        execute(@sql); " + string.Format(@"DROP INDEX IF EXISTS ClusteredColumnStoreIndex on [" + Helper.schema + "].[{0}];" +
                            @"                  CREATE CLUSTERED COLUMNSTORE INDEX [ClusteredColumnStoreIndex] ON [" + Helper.schema + "].[{0}] WITH(DROP_EXISTING = OFF); ",
                                              datasource.TableName);
                    }
                    SqlCommand command = null;
                    var Timer = Stopwatch.StartNew();
                    if (destination != null)
                    {
                        command = new SqlCommand(script, destination, t);
                    }
                    else
                    {
                        command = new SqlCommand(script, ctx);
                    }
                    command.CommandTimeout = 0;
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // Type 0 rethrows; every other type ignores the exception.
                        if (datasource.Type == 0)
                        {
                            throw;
                        }

                    }
                }
                ctx.Close();
            }
        }

        /// <summary>
        /// Returns T-SQL that drops every nonclustered index on the data source's table. It then
        /// creates a nonclustered index for each column whose name appears in a relation column of
        /// tbl_DatasourceInterRelation on either side. A stored name such as "[id7].CustomerId" for
        /// data source 7 is reduced to "CustomerId" before a substring match. Column _id is
        /// excluded. Each index is named "ID", the MD5 hex of the column name, a hyphen and the
        /// name, and is guarded by IF NOT EXISTS. FOR XML PATH('') joins the statements into one
        /// batch.
        /// </summary>
        public static string getIndexScript(int datasourceId)
        {
            return $@"DECLARE @sql NVARCHAR(MAX);
                                    SELECT @sql = (SELECT 'drop index ['+t.name+'] on [{Helper.schema}].['+d.TableName + '];' FROM sys.indexes  t inner join tbl_DataSources d on t.object_id = OBJECT_ID(d.TableName)
                                    WHERE d.id = {datasourceId} and type_desc ='NONCLUSTERED' for xml path(''));
                                    execute (@sql);
WITH _T
     AS (SELECT LeftDatasourceId, 
                LeftColumnName, 
                RightDatasourceId, 
                RightColumnName, 
                DatasourceInterRelationMetaId
         FROM tbl_DatasourceInterRelation),
     _TT
     AS (SELECT DatasourceInterRelationMetaId Id, 
                LeftDatasourceId DatasourceId, 
                REPLACE(LeftColumnName, '[id' + CAST(LeftDatasourceId AS NVARCHAR(50)) + '].', '') ColumnName
         FROM _T
         UNION ALL
         SELECT DatasourceInterRelationMetaId Id, 
                RightDatasourceId DatasourceId, 
                REPLACE(RightColumnName, '[id' + CAST(RightDatasourceId AS NVARCHAR(50)) + '].', '') ColumnName
         FROM _T),
     va
     AS (SELECT DISTINCT 
                DS.Id, 
                DS.TableName, 
                TTO.ColumnName formula
         FROM _TT TTO
              INNER JOIN tbl_DataSources DS ON DS.Id = TTO.DatasourceId),
     final
     AS (SELECT c.COLUMN_NAME, 
                va.Id, 
                va.TableName, 
                va.formula
         FROM va, 
              INFORMATION_SCHEMA.COLUMNS c
         WHERE va.Id = {datasourceId}
               AND c.TABLE_NAME = va.TableName
               AND PATINDEX('%' + CAST(c.COLUMN_NAME AS NVARCHAR(MAX)) + '%', CAST(va.formula AS NVARCHAR(MAX))) > 0
               ),
     a
     AS (SELECT DISTINCT 
                t.TableName, 
                t.Id, 
                '' + COLUMN_NAME + '' AS formula
         FROM final t
         where COLUMN_NAME !='_id')

         --select * from a
     SELECT @sql =
     (
         SELECT 'IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name = ''ID' + CONVERT(VARCHAR(32), HASHBYTES('MD5', a.formula), 2) +'-'+a.formula+ ''' AND object_id = OBJECT_ID(''' + a.TableName + '''))'
          + ' BEGIN ' 
          + 'CREATE NONCLUSTERED INDEX [ID' + CONVERT(VARCHAR(32), HASHBYTES('MD5', a.formula), 2) +'-'+a.formula+']'
          + ' ON {Helper.schema}.[' + a.TableName + ']([' + a.formula + ']) WITH( STATISTICS_NORECOMPUTE = OFF,IGNORE_DUP_KEY = OFF,ALLOW_ROW_LOCKS = ON,ALLOW_PAGE_LOCKS = ON,FILLFACTOR = 100 )'
          + ' END;'
         FROM a FOR XML PATH('')
     );
execute (@sql);";
        }

        /// <summary>
        /// Must be called before GetSchema or CreateTableAndSaveData for cancellation to reach
        /// their async calls.
        /// </summary>
        public void setCancellationToken(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Wraps a SqlDataReader for bulk copy and reports one extra trailing field whose value is
        /// always the partition number. Only GetValue and FieldCount know about that field; every
        /// other member passes straight to the inner reader.
        /// </summary>
        public class CustomReader : System.Data.Common.DbDataReader
        {
            private System.Data.SqlClient.SqlDataReader mSqlDataReader;
            private int partition;
            int rowsCount;
            public CustomReader(System.Data.SqlClient.SqlDataReader mSqlDataReader, int partition)
            {
                this.mSqlDataReader = mSqlDataReader;
                this.partition = partition;
                this.rowsCount = 0;
            }
            /// <summary>
            /// Counts GetValue calls and divides by FieldCount including the extra field. Example:
            /// with 3 source columns and 10 rows each read once per field, 40 calls give 40 / 4 =
            /// 10.
            /// </summary>
            public int getRowCount()
            {
                return this.rowsCount / (this.mSqlDataReader.FieldCount + 1);
            }
            public override object GetValue(int ordinal)
            {
                this.rowsCount++;
                // An ordinal equal to the inner FieldCount is the extra field. Example: inner
                // FieldCount 3, so ordinal 3 returns the partition number.
                if (ordinal > mSqlDataReader.FieldCount - 1)
                {
                    return partition;
                }
                else
                {
                    return mSqlDataReader.GetValue(ordinal);
                }
            }

            public override int FieldCount
            {
                get
                {
                    return mSqlDataReader.FieldCount + 1;
                }
            }

            public override object this[string name]
            {
                get
                {
                    return mSqlDataReader[name];
                }
            }

            public override object this[int ordinal]
            {
                get
                {
                    return mSqlDataReader[ordinal];
                }
            }

            public override int Depth
            {
                get
                {
                    return mSqlDataReader.Depth;
                }
            }

            public override bool HasRows
            {
                get
                {
                    return mSqlDataReader.HasRows;
                }
            }

            public override bool IsClosed
            {
                get
                {
                    return mSqlDataReader.IsClosed;
                }
            }

            public override int RecordsAffected
            {
                get
                {
                    return mSqlDataReader.RecordsAffected;
                }
            }

            public override void Close()
            {
                mSqlDataReader.Close();
            }

            public override bool GetBoolean(int ordinal)
            {
                return mSqlDataReader.GetBoolean(ordinal);
            }

            public override byte GetByte(int ordinal)
            {
                return mSqlDataReader.GetByte(ordinal);
            }

            public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
            {
                return mSqlDataReader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
            }

            public override char GetChar(int ordinal)
            {
                return mSqlDataReader.GetChar(ordinal);
            }

            public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
            {
                return mSqlDataReader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
            }

            public override string GetDataTypeName(int ordinal)
            {
                return mSqlDataReader.GetDataTypeName(ordinal);
            }

            public override DateTime GetDateTime(int ordinal)
            {
                return mSqlDataReader.GetDateTime(ordinal);
            }

            public override decimal GetDecimal(int ordinal)
            {
                return mSqlDataReader.GetDecimal(ordinal);
            }

            public override double GetDouble(int ordinal)
            {
                return mSqlDataReader.GetDouble(ordinal);
            }

            public override System.Collections.IEnumerator GetEnumerator()
            {
                return mSqlDataReader.GetEnumerator();
            }

            public override Type GetFieldType(int ordinal)
            {
                return mSqlDataReader.GetFieldType(ordinal);
            }

            public override float GetFloat(int ordinal)
            {
                return mSqlDataReader.GetFloat(ordinal);
            }

            public override Guid GetGuid(int ordinal)
            {
                return mSqlDataReader.GetGuid(ordinal);
            }

            public override short GetInt16(int ordinal)
            {
                return mSqlDataReader.GetInt16(ordinal);
            }

            public override int GetInt32(int ordinal)
            {
                return mSqlDataReader.GetInt32(ordinal);
            }

            public override long GetInt64(int ordinal)
            {
                return mSqlDataReader.GetInt64(ordinal);
            }

            public override string GetName(int ordinal)
            {
                return mSqlDataReader.GetName(ordinal);
            }

            public override int GetOrdinal(string name)
            {
                return mSqlDataReader.GetOrdinal(name);
            }

            public override DataTable GetSchemaTable()
            {
                return mSqlDataReader.GetSchemaTable();
            }

            public override string GetString(int ordinal)
            {
                return mSqlDataReader.GetString(ordinal);
            }

            public override int GetValues(object[] values)
            {
                return mSqlDataReader.GetValues(values);
            }

            public override bool IsDBNull(int ordinal)
            {
                return mSqlDataReader.IsDBNull(ordinal);
            }

            public override bool NextResult()
            {
                return mSqlDataReader.NextResult();
            }

            public override bool Read()
            {
                return mSqlDataReader.Read();
            }
        }

        /// <summary>
        /// Same idea over any IDataReader, but the extra trailing field exists only when partition
        /// is positive. CreateTableAndSaveData passes the interval history id as partition, so each
        /// row carries its _IntervalId.
        /// </summary>
        public class CustomIDataReader : IDataReader
        {
            private IDataReader mSqlDataReader;
            int partition;
            int rowsCount;
            public CustomIDataReader(IDataReader mSqlDataReader, int partition)
            {
                this.mSqlDataReader = mSqlDataReader;
                this.partition = partition;
                this.rowsCount = 0;
            }
            /// <summary>
            /// Divides GetValue calls by this wrapper's FieldCount, so the result holds with or
            /// without the extra field, provided each field is read once per row.
            /// </summary>
            public int getRowCount()
            {
                return this.rowsCount / (this.FieldCount);
            }
            public object GetValue(int ordinal)
            {
                this.rowsCount++;
                // With partition 0 or below there is no extra field, and every ordinal goes to the
                // inner reader.
                if (partition > 0 && ordinal > mSqlDataReader.FieldCount - 1)
                {
                    return partition;
                }
                else
                {
                    return mSqlDataReader.GetValue(ordinal);
                }
            }

            public int FieldCount
            {
                get
                {
                    if (partition > 0)
                        return mSqlDataReader.FieldCount + 1;
                    else
                        return mSqlDataReader.FieldCount;
                }
            }

            public object this[string name]
            {
                get
                {
                    return mSqlDataReader[name];
                }
            }

            public object this[int ordinal]
            {
                get
                {
                    return mSqlDataReader[ordinal];
                }
            }

            public int Depth
            {
                get
                {
                    return mSqlDataReader.Depth;
                }
            }
            public bool IsClosed
            {
                get
                {
                    return mSqlDataReader.IsClosed;
                }
            }

            public int RecordsAffected
            {
                get
                {
                    return mSqlDataReader.RecordsAffected;
                }
            }


            public void Close()
            {
                mSqlDataReader.Close();
            }
            /// <summary>
            /// Closes the inner reader, the same as Close.
            /// </summary>
            public void Dispose()
            {
                this.mSqlDataReader.Close();
            }
            public bool GetBoolean(int ordinal)
            {
                return mSqlDataReader.GetBoolean(ordinal);
            }

            public byte GetByte(int ordinal)
            {
                return mSqlDataReader.GetByte(ordinal);
            }

            public long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
            {
                return mSqlDataReader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
            }

            public char GetChar(int ordinal)
            {
                return mSqlDataReader.GetChar(ordinal);
            }

            public long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
            {
                return mSqlDataReader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
            }

            public string GetDataTypeName(int ordinal)
            {
                return mSqlDataReader.GetDataTypeName(ordinal);
            }

            public DateTime GetDateTime(int ordinal)
            {
                return mSqlDataReader.GetDateTime(ordinal);
            }

            public decimal GetDecimal(int ordinal)
            {
                return mSqlDataReader.GetDecimal(ordinal);
            }

            public double GetDouble(int ordinal)
            {
                return mSqlDataReader.GetDouble(ordinal);
            }
            public Type GetFieldType(int ordinal)
            {
                return mSqlDataReader.GetFieldType(ordinal);
            }

            public float GetFloat(int ordinal)
            {
                return mSqlDataReader.GetFloat(ordinal);
            }

            public Guid GetGuid(int ordinal)
            {
                return mSqlDataReader.GetGuid(ordinal);
            }

            public short GetInt16(int ordinal)
            {
                return mSqlDataReader.GetInt16(ordinal);
            }

            public int GetInt32(int ordinal)
            {
                return mSqlDataReader.GetInt32(ordinal);
            }

            public long GetInt64(int ordinal)
            {
                return mSqlDataReader.GetInt64(ordinal);
            }

            public string GetName(int ordinal)
            {
                return mSqlDataReader.GetName(ordinal);
            }

            public int GetOrdinal(string name)
            {
                return mSqlDataReader.GetOrdinal(name);
            }

            public DataTable GetSchemaTable()
            {
                return mSqlDataReader.GetSchemaTable();
            }

            public string GetString(int ordinal)
            {
                return mSqlDataReader.GetString(ordinal);
            }

            public int GetValues(object[] values)
            {
                return mSqlDataReader.GetValues(values);
            }

            public bool IsDBNull(int ordinal)
            {
                return mSqlDataReader.IsDBNull(ordinal);
            }

            public bool NextResult()
            {
                return mSqlDataReader.NextResult();
            }

            public bool Read()
            {
                return mSqlDataReader.Read();
            }

            public IDataReader GetData(int i)
            {
                return mSqlDataReader.GetData(i);
            }
        }
    }
}
