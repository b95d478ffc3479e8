/*
 * Loads data from a configured web resource (XML, CSV, JSON, SOAP, WFS, paged or another web
 * service format), derives a SQL Server schema from it and bulk-copies the rows into a table of
 * the dashboard database. A constructor resolves global variables and calls init, which builds the
 * WebAccessibleResource and its parameter list. callGetResource fetches once and caches the result
 * in DataTable, which GetSchema, GetData and GetDataTable all read. CreateTableAndSaveData runs
 * the write path in one transaction: PrepareSchema, optional CreateTable, PrepareQuery, GetData,
 * PostProcess, commit, then index creation. With an interval-fetch parameter, rows are stamped
 * with a history record id and optional _from/_to values, and that history row is completed
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using System.Web;
using RestSharp;
using System.Threading;
using System.Threading.Tasks;
using EDMs;
using DocumentFormat.OpenXml;
using RouteInfo = BLL.Log.LogManager.RouteInfo;
using BLL.WebResource;

namespace BLL.Process.DataSource
{
    public class WebSchemaV2 : IGetSchema, IDisposable
    {
        #region Properties
        /// <summary>
        /// Cached fetch result. callGetResource fetches only while this is null, so one instance
        /// reads the resource at most once and every later call reuses the same table and reader.
        /// </summary>
        public WebResource.Parser.ParserInfo DataTable;
        public WebResourceDetail model;
        private WebResourceModel TestModel;
        /// <summary>
        /// Set only by the test constructor; passed on to WebAccessibleResource and the paged
        /// fetch.
        /// </summary>
        private bool IsTest;
        WebResource.WebAccessibleResource war;
        /// <summary>
        /// Stays null in test mode because the test constructor passes the parameter straight to
        /// init without storing it. PrepareSchema, PrepareQuery, GetData and PostProcess then take
        /// their non-interval branches.
        /// </summary>
        IntervalFetchParameter intervalFetchParameter;
        /// <summary>
        /// Zero in test mode; callGetResource then uses TestModel as is instead of rebuilding a
        /// model from the stored data source row.
        /// </summary>
        long datasourceId;
        CancellationToken cancellationToken;

        private DataTable Schema { get; set; }


        public Log.LogManager.RouteInfo RouteInfo { get; }
        #region log Properties
        public System.Diagnostics.Stopwatch Timer { get; set; }
        public void setCancellationToken(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }
        /// <summary>
        /// Each stage appends a "name=ms" entry with the milliseconds elapsed on Timer since
        /// construction, so the values are cumulative.
        /// </summary>
        public List<string> TimerList { get; set; } = new List<string>();

        #endregion
        #endregion

        #region Constructor
        /// <summary>
        /// Test-mode constructor. It keeps the original model for WFS and paged fetches and
        /// resolves global variables for the given user in the raw body and in each parameter's
        /// value (index 1). It then runs init without storing the interval parameter.
        /// </summary>
        public WebSchemaV2(WebResourceModel model, IntervalFetchParameter parameter, string username, Log.LogManager.RouteInfo routeInfo)
        {
            this.model = new WebResourceDetail(model);
            this.TestModel = model;
            IsTest = true;
            this.model.rawBody = BLL.Process.DataSources.ValidateQueryGloabalVariables(model.rawBody, username);
            this.model.Parameters?.ForEach(p => p[1] = BLL.Process.DataSources.ValidateQueryGloabalVariables(p[1], username));
            this.RouteInfo = routeInfo;
            Timer = System.Diagnostics.Stopwatch.StartNew();
            init(this.model, parameter);
            TimerList.Add($"init={Timer.ElapsedMilliseconds}");
        }

        /// <summary>
        /// Stored data source constructor. It keeps the interval parameter and data source id that
        /// the save path needs, resolves global variables in the body and parameter values, then
        /// runs init.
        /// </summary>
        public WebSchemaV2(WebResourceDetail model, IntervalFetchParameter parameter, long datasourceId, string username, Log.LogManager.RouteInfo routeInfo)
        {
            Timer = System.Diagnostics.Stopwatch.StartNew();
            this.model = model;
            intervalFetchParameter = parameter;
            this.datasourceId = datasourceId;
            RouteInfo = routeInfo;
            this.model.rawBody = BLL.Process.DataSources.ValidateQueryGloabalVariables(this.model.rawBody, username);
            this.model.Parameters?.ForEach(p => p[1] = BLL.Process.DataSources.ValidateQueryGloabalVariables(p[1], username));
            init(this.model, parameter);
            TimerList.Add($"init2={Timer.ElapsedMilliseconds}");
        }
        /// <summary>
        /// Started in init; PostProcess reads it as the duration stored on the interval history
        /// row.
        /// </summary>
        System.Diagnostics.Stopwatch time;

        /// <summary>
        /// Assigned in GetData and reused by PostProcess, so PostProcess must run after GetData on
        /// the same instance.
        /// </summary>
        EDMs.tbl_IntervalFetchHistory history;
        #endregion
        #region IGetSchema
        /// <summary>
        /// Returns the schema to create the table from: the data source's stored XML schema,
        /// replaced by fromUser when given. Interval-fetch rows are added through
        /// IntervalFetchHelper when an interval parameter is set. With no stored schema and no
        /// fromUser the result is null.
        /// </summary>
        public DataTable PrepareSchema(tbl_DataSources datasource, DataTable fromUser)
        {
            DataTable schema = null;
            if (!string.IsNullOrEmpty(datasource?.Schema))
            {
                DataSet ds = new DataSet();
                // The stored schema is a serialized DataSet whose table is named SchemaTable, the
                // same name getSchema_impl produces.
                ds.ReadXml(new StringReader(datasource.Schema));
                schema = ds.Tables["SchemaTable"];
                using (var db = new DashboardAppDataEntities())
                {
                    try
                    {
                        // Probes the existing table for a _from column. If the query throws,
                        // addFromToColumn is cleared so GetData adds only _IntervalId. A closing
                        // bracket in the name is doubled to keep it inside the bracketed
                        // identifier.
                        var t = db.Database.SqlQuery<string>($"select top 1 _from from [{datasource.TableName?.Replace("]", "]]")}]").ToList();
                    }
                    catch (Exception ex)
                    {
                        addFromToColumn = false;
                    }
                }
            }
            // A schema supplied by the caller takes precedence over the stored one.
            if (fromUser != null)
                schema = fromUser;

            if (intervalFetchParameter != null)
                IntervalFetchHelper.addSchemaRows(schema, addFromToColumn);
            TimerList.Add($"prepareSchema={Timer.ElapsedMilliseconds}");
            return schema;
        }

        /// <summary>
        /// Runs the generated CREATE TABLE script inside the caller's transaction, then strips
        /// internal columns from the schema before saving it as XML on the data source row. The
        /// signature is computed after Schema is assigned so it covers the new value. SaveChanges
        /// also persists a table name set earlier on the same row.
        /// </summary>
        private void CreateTable(DataTable schema, SqlConnection destination, SqlTransaction tt, string tableName, tbl_DataSources ds, DashboardAppDataEntities db)
        {
            SqlCommand cmd2 = new SqlCommand(Helper.GetCreateTableScriptV2(schema, tableName), destination, tt);
            cmd2.ExecuteNonQuery();

            Helper.cleanInternalColumn(schema);

            var sw = new StringWriter();
            schema.WriteXml(sw);
            ds.Schema = sw.GetStringBuilder().ToString();
            ds.Sign = Security.Integrity.Instance.CalcSign(ds);
            db.SaveChanges();

            TimerList.Add($"createTable={Timer.ElapsedMilliseconds}");
        }

        public void ReCreateTable(DataTable schema)
        {
        }

        /// <summary>
        /// Clears destination rows before loading. A full truncate runs when there is no interval
        /// fetch or on its first run, unless dontTruncate is set. For an existing interval history
        /// (Id &gt; 0) a DELETE follows; it is limited to that interval's rows except on the first
        /// run, when it empties the table. An empty table name skips everything.
        /// </summary>
        public void PrepareQuery(DashboardAppDataEntities db, SqlConnection destination, SqlTransaction tt, string TableName)
        {
            bool addIntervalId = intervalFetchParameter != null;
            if (string.IsNullOrEmpty(TableName))
                return;
            // Single quotes are doubled for the OBJECT_ID string literal, and closing brackets for
            // the bracketed identifier.
            string quotedTableName = TableName.Replace("'", "''");
            string bracketedTableName = TableName.Replace("]", "]]");
            if (!addIntervalId || intervalFetchParameter.isFirstTime)
                if (!model.dontTruncate)
                {
                    SqlCommand cmd2 = new SqlCommand($"IF OBJECT_ID('{quotedTableName}')  IS NOT NULL truncate table [{Helper.schema}].[{bracketedTableName}]", destination, tt);
                    cmd2.ExecuteNonQuery();
                }
            if (intervalFetchParameter?.Id > 0)
            {
                // Example: Id 12 on a later run yields WHERE _IntervalId = 12, so only rows from
                // that interval are replaced.
                string whereTo = addIntervalId && !intervalFetchParameter.isFirstTime ? $"WHERE _IntervalId = {intervalFetchParameter.Id}" : "";
                SqlCommand cmd22 = new SqlCommand($"IF OBJECT_ID('{quotedTableName}')  IS NOT NULL DELETE FROM [{bracketedTableName}] {whereTo}", destination, tt);
                cmd22.ExecuteNonQuery();
            }
            TimerList.Add($"prepareQuery={Timer.ElapsedMilliseconds}");

        }

        /// <summary>
        /// Fetches the resource or reuses the cached fetch, appends interval columns, records or
        /// clears fetch history and stamps each row. It then bulk-copies the in-memory table,
        /// followed by any streaming reader, into TableName within the caller's transaction.
        /// </summary>
        public async Task GetData(DashboardAppDataEntities db, SqlConnection destination, SqlTransaction tt, string TableName)
        {
            await callGetResource();
            model.dataTable = DataTable.dataTable;

            bool addIntervalId = intervalFetchParameter != null;

            if (addIntervalId)
            {
                // New columns go at the end of the table, which the index-based stamping below
                // relies on.
                DataTable.dataTable.Columns.Add("_IntervalId", typeof(int));
                if (addFromToColumn)
                {
                    DataTable.dataTable.Columns.Add("_from", typeof(string));
                    DataTable.dataTable.Columns.Add("_to", typeof(string));
                }


            }


            history = new tbl_IntervalFetchHistory();
            if (intervalFetchParameter != null)
            {
                // A non-zero Id reuses the existing history row; otherwise a new row is added.
                // SaveChanges below persists it before its Id is written into the data rows.
                if (intervalFetchParameter.Id != 0)
                {
                    history = db.tbl_IntervalFetchHistory.Find(intervalFetchParameter.Id);
                }
                else
                {
                    db.tbl_IntervalFetchHistory.Add(history);
                }
                history.DatasourceId = (int)datasourceId;
                history.ExecuteDate = intervalFetchParameter.execTime;
                history.Duration = 0;
                history.From = intervalFetchParameter.from;
                history.To = intervalFetchParameter.to;
                db.SaveChanges();
            }
            else
            {
                // Without interval fetch, every history row of this data source is removed.
                var duplicatedHistories = db.tbl_IntervalFetchHistory.Where(m => m.DatasourceId == datasourceId);
                db.tbl_IntervalFetchHistory.RemoveRange(duplicatedHistories);
                db.SaveChanges();
            }
            if (addIntervalId)
                foreach (DataRow item in DataTable.dataTable.Rows)
                {
                    if (addFromToColumn)
                    {

                        // Indexes count from the end. With 5 fetched columns plus the 3 added
                        // ones, Count is 8 and the values land in columns 5, 6 and 7.
                        item[DataTable.dataTable.Columns.Count - 3] = history.Id;
                        item[DataTable.dataTable.Columns.Count - 2] = history.From;
                        item[DataTable.dataTable.Columns.Count - 1] = history.To;
                    }
                    else
                    {
                        item[DataTable.dataTable.Columns.Count - 1] = history.Id;
                    }

                }
            // A streaming reader is wrapped with the history id, or 0 without interval fetch. The
            // wrapper type is what the logging below and PostProcess cast to when reading its row
            // count.
            if (addIntervalId && DataTable.reader != null)
                DataTable.reader = new SqlServerSchema.CustomIDataReader(DataTable.reader, history.Id);
            else
                DataTable.reader = DataTable.reader == null ? null : new SqlServerSchema.CustomIDataReader(DataTable.reader, 0);

            using (var bulkData = new SqlBulkCopy(destination, SqlBulkCopyOptions.Default, tt))
            {
                bulkData.DestinationTableName = TableName;
                // A timeout of 0 removes the bulk copy time limit.
                bulkData.BulkCopyTimeout = 0;

                // The in-memory rows are written first, then the reader's rows. The reader is
                // closed right after, and its row count is later read from the wrapper.
                await bulkData.WriteToServerAsync(DataTable.dataTable);
                if (DataTable.reader != null)
                {
                    await bulkData.WriteToServerAsync(DataTable.reader);
                    DataTable.reader.Close();
                    DataTable.reader.Dispose();
                }
                Log.LogManager.Instance.Log(RouteInfo, "Datasources", "GetData", "OK", datasourceId.ToString(), JsonConvert.SerializeObject(new
                {
                    datasourceId = datasourceId,
                    tableRecords = DataTable.dataTable.Rows.Count,
                    readerRecords = (DataTable.reader as SqlServerSchema.CustomIDataReader)?.getRowCount()
                }));
            }
        }

        /// <summary>
        /// Completes the interval history row with the duration since init and the affected rows
        /// (table rows plus reader rows). It then removes duplicated rows for this interval through
        /// IntervalFetchHelper inside the same transaction. Without an interval parameter it does
        /// nothing.
        /// </summary>
        public void PostProcess(DashboardAppDataEntities db, SqlConnection destination, SqlTransaction tt, string TableName)
        {
            if (intervalFetchParameter != null)
            {
                history.Duration = time.ElapsedMilliseconds;
                history.EffectedRows = DataTable.dataTable.Rows.Count + (DataTable.reader == null ? 0 : ((SqlServerSchema.CustomIDataReader)DataTable.reader).getRowCount());
                db.SaveChanges();
                IntervalFetchHelper.removeDublicatedRowsScript(intervalFetchParameter, TableName, history.Id, destination, tt);
            }
        }


        /// <summary>
        /// Prepares the request. It defaults Type to JSON, maps it to a data format, picks POST or
        /// GET, substitutes interval patterns into the URL, body and parameters, and builds the
        /// WebAccessibleResource that callGetResource uses for plain fetches.
        /// </summary>
        public void init(WebResourceDetail model, IntervalFetchParameter intervalFetchParameter)
        {
            this.model = model;
            time = System.Diagnostics.Stopwatch.StartNew();
            model.Type = model.Type ?? "JSON";
            // Matching is exact and case-sensitive. Any other type, WFS included, maps to
            // MVWEBSERVICE, though callGetResource handles WFS on its own path.
            WebAccessibleResource.DataFormat dataFormat =
                model.Type.Equals("XML") ? WebAccessibleResource.DataFormat.XML :
                model.Type.Equals("CSV") ? WebAccessibleResource.DataFormat.CSV :
                model.Type.Equals("JSON") ? WebAccessibleResource.DataFormat.JSON :
                model.Type.Equals("SOAP") ? WebAccessibleResource.DataFormat.SOAP : WebAccessibleResource.DataFormat.MVWEBSERVICE;
            // Only the exact string POST selects POST; null or any other value gives GET.
            WebAccessibleResource.Method method = model.Method?.Equals("POST") == true ? WebAccessibleResource.Method.POST : WebAccessibleResource.Method.GET;
            if (intervalFetchParameter != null)
                model.Url = intervalFetchParameter.replacePatterns(model.Url);
            war = new WebAccessibleResource(model.Url, dataFormat, method, model, "root", IsTest, RouteInfo, model.streamMode);
            if (!string.IsNullOrEmpty(model.rawBody) && intervalFetchParameter != null)
                model.rawBody = intervalFetchParameter.replacePatterns(model.rawBody);
            // Each parameter is [name, value, type]. With interval fetch, the name and value are
            // rewritten in place, so model.Parameters holds the substituted strings too.
            if (model.Parameters != null)
                war.parameter = model
                    .Parameters
                    .Select(m =>
                    {
                        if (intervalFetchParameter == null)
                            return m;
                        m[0] = intervalFetchParameter.replacePatterns(m[0]);
                        m[1] = intervalFetchParameter.replacePatterns(m[1]);
                        return m;
                    }).Select(m =>
                    new WebAccessibleResource.Parameter(m[0], m[1],
                    m[2]?.Equals("Query") != false ? WebAccessibleResource.Parameter.Type.Query
                    : m[2]?.Equals("Header") != false ? WebAccessibleResource.Parameter.Type.Header
                    : m[2]?.Equals("Body") != false ? WebAccessibleResource.Parameter.Type.Body : WebAccessibleResource.Parameter.Type.BodyRaw)).ToList();
        }

        /// <summary>
        /// Paging can be bypassed; repeated calls return the same cached table.
        /// </summary>
        public async Task<DataTable> GetDataTable(bool ignorePaging = false, bool isTest = false)
        {
            await callGetResource(ignorePaging, IsTest);
            return DataTable.dataTable;
        }

        /// <summary>
        /// Cleared by PrepareSchema when the target table has no readable _from column; GetData
        /// then leaves out the _from and _to columns.
        /// </summary>
        bool addFromToColumn = true;

        /// <summary>
        /// Fetches once per instance. WFS types go through WfsRequest, enabled paging (unless
        /// ignorePaging is set) goes through MultiPageHandle, and everything else uses the
        /// WebAccessibleResource built in init. The WFS and paged paths fill only a table, never a
        /// reader.
        /// </summary>
        public async Task callGetResource(bool ignorePaging = false, bool isTest = false)
        {
            if (DataTable == null)
            {
                if (model.Type == "WFS")
                {
                    using (var db = new DashboardAppDataEntities())
                    {
                        WebResourceModel tempModel = TestModel;
                        // With a stored data source, its row is loaded so the request model
                        // combines the current detail with the saved settings; in test mode
                        // TestModel is used unchanged.
                        if (datasourceId != 0)
                        {
                            var source = db.tbl_DataSources.Where(m => m.Id == datasourceId).FirstOrDefault();
                            tempModel = new WebResourceModel(model, source);
                        }
                        var data = new WfsRequest(tempModel, RouteInfo, isTest);
                        var dataTable = await data.GetTable();
                        DataTable = new WebResource.Parser.ParserInfo() { dataTable = dataTable };
                    }
                }
                else
                    if (model.paging?.enable == true && !ignorePaging)
                {
                    using (var db = new DashboardAppDataEntities())
                    {
                        WebResourceModel tempModel = TestModel;
                        if (datasourceId != 0)
                        {
                            var source = db.tbl_DataSources.Where(m => m.Id == datasourceId).FirstOrDefault();
                            tempModel = new WebResourceModel(model, source);
                        }
                        var dataTable = await new MultiPageHandle().getAll(tempModel, RouteInfo, IsTest);
                        DataTable = new WebResource.Parser.ParserInfo() { dataTable = dataTable };
                    }

                }
                else
                {
                    DataTable = await war.GetResource();
                }
            }
        }

        /// <summary>
        /// از روی داده های جنیریک و ذخیره شده
        /// اسکیمای منبع داده و دیتا تیبل ساخته می‌شود
        /// </summary>
        /// <returns></returns>
        public async Task<DataTable> GetSchema()
        {
            await callGetResource();
            // The derived schema is also kept in the Schema property.
            Schema = getSchema_impl(DataTable.dataTable);
            return Schema;
        }
        #endregion
        /// <summary>
        /// Builds a SchemaTable with one row per data column. It maps long, double, bool, DateTime
        /// and TimeSpan to bigint, float, bit, datetime and time with fixed precision, scale and
        /// size values, and every other type to nvarchar. Every column is reported as nullable and
        /// not an identity.
        /// </summary>
        public static DataTable getSchema_impl(DataTable dataTable)
        {
            DataTable schemaFiller = new DataTable("SchemaTable");

            // An empty table yields a SchemaTable with no columns or rows, so an empty response
            // gives no column definitions.
            if (dataTable.Rows.Count == 0)
                return schemaFiller;
            schemaFiller.Columns.Add("ColumnName", typeof(string));
            schemaFiller.Columns.Add("DataTypeName", typeof(string));
            schemaFiller.Columns.Add("NumericPrecision", typeof(string));
            schemaFiller.Columns.Add("NumericScale", typeof(string));
            schemaFiller.Columns.Add("IsIdentity", typeof(string));
            schemaFiller.Columns.Add("AllowDBNull", typeof(string));
            schemaFiller.Columns.Add("ColumnSize", typeof(string));

            var dt = dataTable.Columns.Cast<DataColumn>().Select(m => m.DataType).ToArray();

            var source = dataTable.AsEnumerable();
            for (int i = 0; i < dataTable.Columns.Count; i++)
            {
                DataRow dataRow = schemaFiller.NewRow();
                // Caption is used, which for a DataColumn equals its ColumnName unless set
                // separately.
                dataRow["ColumnName"] = dataTable.Columns[i].Caption;
                dataRow["IsIdentity"] = "false";
                dataRow["AllowDBNull"] = "true";
                if (dt[i] == typeof(long))
                {
                    dataRow["DataTypeName"] = "bigint";
                    dataRow["NumericPrecision"] = "53";
                    dataRow["NumericScale"] = "1";
                    dataRow["ColumnSize"] = "17";
                }
                else if (dt[i] == typeof(double))
                {
                    dataRow["DataTypeName"] = "float";
                    dataRow["NumericPrecision"] = "53";
                    dataRow["NumericScale"] = "1";
                    dataRow["ColumnSize"] = "17";
                }
                else if (dt[i] == typeof(bool))
                {
                    dataRow["DataTypeName"] = "bit";
                    dataRow["NumericPrecision"] = "53";
                    dataRow["NumericScale"] = "1";
                    dataRow["ColumnSize"] = "17";
                }
                else if (dt[i] == typeof(DateTime))
                {
                    dataRow["DataTypeName"] = "datetime";
                    dataRow["NumericPrecision"] = "53";
                    dataRow["NumericScale"] = "1";
                    dataRow["ColumnSize"] = "17";
                }
                else if (dt[i] == typeof(TimeSpan))
                {
                    dataRow["DataTypeName"] = "time";
                    dataRow["NumericPrecision"] = "53";
                    dataRow["NumericScale"] = "1";
                    dataRow["ColumnSize"] = "17";
                }
                else
                {
                    dataRow["DataTypeName"] = "nvarchar";
                    dataRow["NumericPrecision"] = "255";
                    dataRow["NumericScale"] = "255";

                    // Measures the longest string form among the values of this column; null cells
                    // count as length 0 because DBNull converts to an empty string.
                    int len = source.Max(m => m[i].ToString().Length);

                    int len2 = Math.Max(len, 4000);
                    dataRow["ColumnSize"] = len2;
                }
                schemaFiller.Rows.Add(dataRow);
            }

            return schemaFiller;
        }


        /// <summary>
        /// Full save path for a stored data source, run in one transaction on a fresh connection.
        /// It derives a schema if none is stored, creates the table when needed, clears old rows,
        /// bulk-loads, finishes the history, commits and then builds indexes. A failure before
        /// Commit leaves the transaction uncommitted.
        /// </summary>
        public async Task CreateTableAndSaveData(string TableName, RouteInfo routeInfo)
        {
            // A temp table set on the model overrides the requested name.
            TableName = this.model.tempTable ?? TableName;
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {

                using (SqlConnection destination = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString))
                {
                    destination.Open();
                    SqlTransaction tt = destination.BeginTransaction();



                    var ds = db.tbl_DataSources.Where(m => m.Id == datasourceId).FirstOrDefault();
                    DataTable schema = null;

                    bool existsSchema = true;
                    // Without a stored schema the data is fetched now to derive one, and the table
                    // will be created. GetData later reuses this same fetch.
                    if (string.IsNullOrEmpty(ds?.Schema))
                    {
                        schema = await GetSchema();
                        existsSchema = false;
                    }
                    else
                        try
                        {
                            var r = db.Database.SqlQuery<int>($"select 1 from {ds.TableName} where 1 = 0");
                        }
                        catch { }
                    var ff = PrepareSchema(ds, schema);
                    bool create = false;
                    // A temp table is recreated unless dontTruncate is set.
                    if (model.tempTable != null && !model.dontTruncate)
                        create = true;
                    // With no table name yet, a random one is generated and stored on the data
                    // source row, which CreateTable then saves.
                    if (string.IsNullOrEmpty(TableName))
                    {
                        TableName = Helper.GetRandomTableName();
                        ds.TableName = TableName;
                        create = true;
                    }

                    if (!existsSchema || create)
                        CreateTable(ff, destination, tt, TableName, ds, db);

                    // Order matters: the table must exist before rows are cleared and loaded, and
                    // PostProcess needs the history set by GetData.
                    PrepareQuery(db, destination, tt, TableName);

                    await GetData(db, destination, tt, TableName);
                    PostProcess(db, destination, tt, TableName);

                    tt.Commit();

                    // Indexes are built after the commit, on the same connection and outside the
                    // transaction.
                    SqlServerSchema.CreateIndex((int)ds.Id, destination, info: routeInfo);
                }

            }

        }

        public void Dispose()
        {

        }
    }
}
