/*
 * Fetches a web resource (XML, CSV, JSON, SOAP or another service format) into a DataTable,
 * describes its columns as SQL Server types, and bulk-loads the rows into a named table.
 * Construction builds a WebAccessibleResource from the model's URL, format, method and parameters,
 * with parameter text rewritten by an interval fetch parameter when one is given. GetDataTable,
 * GetSchema and CreateTableAndSaveData fetch only while the cached DataTable is null, and then
 * reuse it. CreateTableAndSaveData uses the schema from GetSchema if that ran first, otherwise the
 * schema XML stored on the data source record, and runs table creation, clearing, bulk copy and
 * duplicate removal in one SQL transaction.
 */
using System;
using System.Threading.Tasks;
using System.Data;
using BLL.WebResource;
using System.Linq;
using EDMs;
using System.Data.SqlClient;
using BLL.Log;
using System.Threading;
using System.IO;
using System.Data.Entity;

namespace BLL.Process.DataSource
{
    public class WebSchema : IGetSchema, IDisposable
    {
        /// <summary>
        /// Cached fetch result shared by all three public methods; CreateTableAndSaveData appends
        /// an _IntervalId column to it when an interval parameter is set.
        /// </summary>
        DataTable DataTable;
        /// <summary>
        /// One row per data column, every field stored as a string; filled by GetSchema or loaded
        /// from the stored XML.
        /// </summary>
        DataTable Schema;
        WebResourceDetail model;
        /// <summary>
        /// True only through the first constructor, which sets it before init so the resource is
        /// built in test mode.
        /// </summary>
        bool IsTest;
        WebResource.WebAccessibleResource war;
        /// <summary>
        /// Stays null through the first constructor, so a test instance rewrites parameters but
        /// never tags rows with an interval.
        /// </summary>
        IntervalFetchParameter intervalFetchParameter;
        /// <summary>
        /// Zero through the first constructor; CreateTableAndSaveData then returns early unless
        /// GetSchema already ran on this instance.
        /// </summary>
        long datasourceId;
        private CancellationToken cancellationToken;
        /// <summary>
        /// Started in init, so the Duration saved to history spans from construction through the
        /// bulk copy.
        /// </summary>
        System.Diagnostics.Stopwatch time;

        public void setCancellationToken(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }

        public WebSchema(WebResourceModel model, IntervalFetchParameter parameter)
        {
            this.model = new WebResourceDetail(model);
            IsTest = true;
            init(this.model, parameter);
        }

        public WebSchema(WebResourceDetail model, IntervalFetchParameter parameter, long datasourceId)
        {
            this.model = model;
            this.intervalFetchParameter = parameter;
            this.datasourceId = datasourceId;
            init(model, parameter);
        }

        public void init(WebResourceDetail model, IntervalFetchParameter intervalFetchParameter)
        {
            this.model = model;
            time = System.Diagnostics.Stopwatch.StartNew();
            // Any Type other than XML, CSV, JSON or SOAP is MVWEBSERVICE, as in WebSchemaV2. Matching
            // is exact and case-sensitive.
            var type = model.Type.Equals("XML") ? WebAccessibleResource.DataFormat.XML
               : (model.Type.Equals("CSV") ? WebAccessibleResource.DataFormat.CSV
               : (model.Type.Equals("JSON") ? WebAccessibleResource.DataFormat.JSON
                : model.Type.Equals("SOAP") ? WebAccessibleResource.DataFormat.SOAP : WebAccessibleResource.DataFormat.MVWEBSERVICE));
            // A null Method, or any value other than the exact text "POST", selects GET.
            var Method = (model.Method?.Equals("POST") ?? false ? WebAccessibleResource.Method.POST : WebAccessibleResource.Method.GET);
            war = new WebResource.WebAccessibleResource(model.Url, type, Method, model, "root", IsTest, null);
            if (model.Parameters != null)
            {
                // Each entry holds the name at index 0, the value at index 1 and the kind at index
                // 2; a null kind or "Query" gives a query parameter, anything else a header.
                // Pattern replacement assigns into the entry itself before the Parameter is built.
                war.parameter = model.Parameters.Select(m =>
                {
                    if(intervalFetchParameter == null)
                    {
                        return m;
                    }
                    m[0] = intervalFetchParameter.replacePatterns(m[0]);
                    m[1] = intervalFetchParameter.replacePatterns(m[1]);
                    return m;
                })
               .Select(m => new WebResource.WebAccessibleResource.Parameter(m[0], m[1],
               (m[2]?.Equals("Query") ?? true ? WebResource.WebAccessibleResource.Parameter.Type.Query : WebResource.WebAccessibleResource.Parameter.Type.Header)))
                .ToList();
            }
        }
        public async Task<DataTable> GetDataTable()
        {
            if (DataTable == null)
            {
                DataTable = (await war.GetResource()).dataTable;
            }
            return DataTable;
        }
        /// <summary>
        /// If the fetch returns no rows, the schema comes back with no columns and no rows, and
        /// CreateTableAndSaveData later stops on that empty schema.
        /// </summary>
        public async Task<DataTable> GetSchema()
        {
            if (DataTable == null)
            {
                DataTable = (await war.GetResource()).dataTable;
            }
            Schema = new DataTable("SchemaTable");
            if (DataTable.Rows.Count == 0)
            {
                return Schema;
            }
            Schema.Columns.Add("ColumnName", typeof(string));
            Schema.Columns.Add("DataTypeName", typeof(string));
            Schema.Columns.Add("NumericPrecision", typeof(string));
            Schema.Columns.Add("NumericScale", typeof(string));
            Schema.Columns.Add("IsIdentity", typeof(string));
            Schema.Columns.Add("AllowDBNull", typeof(string));
            Schema.Columns.Add("ColumnSize", typeof(string));
            // Column types are captured in the same order as the columns, so T[i] describes column
            // i.
            Type[] T = DataTable.Columns.Cast<DataColumn>().Select(m => m.DataType).ToArray();
            for (int i = 0; i < DataTable.Columns.Count; i++)
            {
                DataRow Row = Schema.NewRow();
                // Caption equals the column name unless a caption was set explicitly.
                Row["ColumnName"] = DataTable.Columns[i].Caption;
                Row["IsIdentity"] = "false";
                Row["AllowDBNull"] = "true";
                // Only long, double and bool get numeric SQL types; every other type, such as int
                // or DateTime, becomes nvarchar with size 4000.
                if (T[i] == typeof(long))
                {
                    Row["DataTypeName"] = "bigint";
                    Row["NumericPrecision"] = "53";
                    Row["NumericScale"] = "1";
                    Row["ColumnSize"] = "17";
                }
                else if (T[i] == typeof(double))
                {
                    Row["DataTypeName"] = "float";
                    Row["NumericPrecision"] = "53";
                    Row["NumericScale"] = "1";
                    Row["ColumnSize"] = "17";
                }
                else if (T[i] == typeof(bool))
                {
                    Row["DataTypeName"] = "bit";
                    Row["NumericPrecision"] = "53";
                    Row["NumericScale"] = "1";
                    Row["ColumnSize"] = "17";
                }
                else
                {
                    Row["DataTypeName"] = "nvarchar";
                    Row["NumericPrecision"] = "255";
                    Row["NumericScale"] = "255";
                    Row["ColumnSize"] = "4000";
                }
                Schema.Rows.Add(Row);
            }
            return Schema;
        }
        public async Task CreateTableAndSaveData(String TableName, LogManager.RouteInfo routeInfo)
        {
            // With an interval parameter each run is tagged with a history Id; without one the
            // load is a full replacement.
            bool addInterval = intervalFetchParameter != null;
            if (DataTable == null)
            {
                DataTable = (await war.GetResource()).dataTable;
            }

            // Table DDL, deletes and bulk copy go through destination under transaction tt, while
            // the history changes are saved through db's own SaveChanges calls.
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            using (SqlConnection destination = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString))
            {
                destination.Open();
                SqlTransaction tt = destination.BeginTransaction();
                if (this.Schema == null)
                {
                    // Without a schema or a data source Id there is nothing to build a table from,
                    // so the method returns before writing anything.
                    if (datasourceId <= 0)
                    {
                        return;
                    }
                    var sourceModel = db.tbl_DataSources.Find(datasourceId);
                    DataSet DS = new DataSet();
                    // The stored schema is DataSet XML containing a table named SchemaTable, the
                    // same name GetSchema uses.
                    DS.ReadXml(new StringReader(sourceModel.Schema));
                    this.Schema = DS.Tables["SchemaTable"];
                }
                if (this.Schema.Rows.Count == 0)
                {
                    return;
                }
                if (addInterval)
                {
                    // Added as the last schema row so the created table's last column matches the
                    // DataTable column appended below.
                    DataRow Row = this.Schema.NewRow();
                    Row["ColumnName"] = "_IntervalId";
                    Row["IsIdentity"] = "false";
                    Row["AllowDBNull"] = "false";
                    Row["DataTypeName"] = "int";
                    Row["NumericPrecision"] = "53";
                    Row["NumericScale"] = "1";
                    Row["ColumnSize"] = "17";
                    this.Schema.Rows.Add(Row);
                }
                // The final flag is true for a full load, meaning there is no interval parameter
                // or this is its first run.
                new SqlCommand(Helper.GetCreateTableScript(this.Schema, TableName, false, "Arabic_CI_AS", !addInterval || intervalFetchParameter.isFirstTime), destination, tt).ExecuteNonQuery();
                if (!addInterval || intervalFetchParameter.isFirstTime)
                {
                    // A full load empties the table before the new rows are copied in.
                    new SqlCommand(String.Format("truncate table [" + Helper.schema + "].[{0}]", TableName), destination, tt).ExecuteNonQuery();
                }
                if (intervalFetchParameter?.Id > 0)
                {
                    // For a later interval run only that interval's rows are removed, so
                    // re-running it replaces them; e.g. Id 7 gives "DELETE FROM [T] WHERE
                    // _IntervalId = 7". In other cases the WHERE is empty and every row is
                    // deleted.
                    string where = addInterval && !intervalFetchParameter.isFirstTime ? "WHERE _IntervalId = " + intervalFetchParameter.Id : "";
                    new SqlCommand("DELETE FROM [" + TableName + "] " + where, destination, tt).ExecuteNonQuery();
                }
                if (addInterval)
                {
                    // Appended last so the index Columns.Count - 1 in the loop below points at it.
                    this.DataTable.Columns.Add("_IntervalId", typeof(int));
                }
                tbl_IntervalFetchHistory history = new tbl_IntervalFetchHistory();
                if (intervalFetchParameter != null)
                {
                    // A nonzero Id reuses that history record; otherwise a new one is added, and
                    // its Id after SaveChanges becomes the row tag.
                    if (intervalFetchParameter.Id != 0)
                    {
                        history = db.tbl_IntervalFetchHistory.Find(intervalFetchParameter.Id);
                    }
                    else
                    {
                        db.tbl_IntervalFetchHistory.Add(history);
                    }
                    history.DatasourceId = (int)datasourceId;
                    history.ExecuteDate = intervalFetchParameter.now;
                    history.Duration = 0;
                    history.From = intervalFetchParameter.from;
                    history.To = intervalFetchParameter.to;
                    db.SaveChanges();
                }
                else
                {
                    // A full load discards every interval history record for this data source.
                    var oldIntervals = db.tbl_IntervalFetchHistory.Where(m => m.DatasourceId == datasourceId);
                    db.tbl_IntervalFetchHistory.RemoveRange(oldIntervals);
                    db.SaveChanges();
                }

                foreach (var item in DataTable.Rows)
                {
                    if (addInterval)
                    {
                        ((DataRow)item)[DataTable.Columns.Count - 1] = history.Id;
                    }
                }

                // With no column mappings, SqlBulkCopy matches columns by position, so the
                // DataTable's column order must match the created table; a timeout of 0 means no
                // limit.
                using (SqlBulkCopy bulkData = new SqlBulkCopy(destination, SqlBulkCopyOptions.Default, tt))
                {
                    bulkData.DestinationTableName = TableName;
                    bulkData.BulkCopyTimeout = 0;
                    await bulkData.WriteToServerAsync(DataTable);
                    if (addInterval)
                    {
                        // Elapsed milliseconds measured from init, together with the number of
                        // rows copied.
                        history.Duration = time.ElapsedMilliseconds;
                        history.EffectedRows = DataTable.Rows.Count;
                        db.SaveChanges();
                        // Runs inside tt, so duplicate removal commits together with the copied
                        // rows.
                        IntervalFetchHelper.removeDublicatedRowsScript(intervalFetchParameter, TableName, history.Id, destination, tt);
                    }
                    destination.CreateCommand().Transaction = tt;
                    // Commit makes the create, clear, delete, copy and duplicate removal visible
                    // at once.
                    tt.Commit();
                }
            }
        }

        /// <summary>
        /// Holds nothing to release; the connection and context are disposed inside
        /// CreateTableAndSaveData.
        /// </summary>
        public void Dispose()
        {
            
        }
    }
}
