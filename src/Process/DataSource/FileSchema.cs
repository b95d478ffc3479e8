/*
 * Loads a spreadsheet, Access file or CSV file into an in-memory table of rows (Data) plus a
 * schema table with one row per column (Schema), and then writes those rows into a SQL Server
 * table built from that schema. The constructor does all the file reading. GetSchema can then
 * append four history columns to Schema, once. CreateTableAndSaveData creates the table from
 * Schema and prepares existing rows: it truncates them, or in history mode marks them as no longer
 * current. It then bulk-copies Data, and in history mode it hashes the new rows and removes older
 * rows whose content repeats. The create script comes from Schema, so in history mode the extra
 * columns reach the table only if GetSchema has run first.
 */
using System;
using System.Linq;
using System.Data;
using System.IO;
using System.Data.OleDb;
using EDMs;
using System.Data.SqlClient;
using System.Threading;
using BLL.Log;
using System.Web.Script.Serialization;
using System.Threading.Tasks;

namespace BLL.Process.DataSource
{
    public class FileSchema : IGetSchema, IDisposable
    {
        /// <summary>
        /// Schema table with one row per source column, carrying ColumnName, DataTypeName,
        /// ColumnSize, NumericPrecision, NumericScale and AllowDBNull; it drives the CREATE script
        /// and the hash column list.
        /// </summary>
        DataTable Schema;

        /// <summary>
        /// Rows read from the file at construction; in history mode CreateTableAndSaveData adds
        /// four columns to it before the bulk copy.
        /// </summary>
        DataTable Data;
        /// <summary>
        /// When true, loads append to the table and keep earlier rows flagged by _IsLast instead of
        /// truncating.
        /// </summary>
        bool keepHistory;
        int userId;
        /// <summary>
        /// Version fragment spliced into the provider name, e.g. the default "12" gives
        /// Microsoft.ACE.OLEDB.12.0.
        /// </summary>
        string AceProvider;

        CancellationToken cancellationToken;
        /// <summary>
        /// Guards GetSchema so the history columns are appended to Schema at most once across
        /// repeated calls.
        /// </summary>
        bool addExtendedRow = false;

        /// <summary>
        /// Looked up from userId; its Username is written into _UserName on every loaded row in
        /// history mode.
        /// </summary>
        security_Users user;

        public void setCancellationToken(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }

        /// <summary>
        /// FileType is compared by its ToString() against "XLS" and "CSV". Any other value reads
        /// nothing and leaves Schema and Data null. SheetName and filename are used only on the
        /// Excel path.
        /// </summary>
        public FileSchema(object FilePath, object FileType, string filename, string SheetName = "", bool FirstRowIsHeader = true, int userId = 0, bool keepHistory = false, string AceProvider = "12")
        {
            this.AceProvider = AceProvider;
            this.keepHistory = keepHistory;
            this.userId = userId;
            this.user = BLL.Security.Users.getUserByUserId(userId);

            if ("XLS".Equals(FileType.ToString()))
            {
                GetSchemaExcel(FilePath.ToString(), SheetName, filename);
            }
            else if ("CSV".Equals(FileType.ToString()))
            {
                GetSchemaCsv(FilePath.ToString(), FirstRowIsHeader);
            }

        }

        public async Task<DataTable> GetSchema()
        {
            // Runs Schema through Helper.AddMissedColumns before the history columns are appended.
            // The method contains no await, so it completes synchronously.
            Helper.AddMissedColumns(Schema);

            // These four rows, in this order, must match the four columns CreateTableAndSaveData
            // adds to Data. The bulk copy has no column mappings, so it pairs columns by position.
            if (this.keepHistory && !this.addExtendedRow)
            {
                this.addExtendedRow = true;
                var _columnName = Schema.NewRow();
                _columnName["ColumnName"] = "_UserName";
                _columnName["DataTypeName"] = "nvarchar";
                _columnName["ColumnSize"] = "250";
                _columnName["NumericPrecision"] = "0";
                _columnName["NumericScale"] = "0";
                _columnName["AllowDBNull"] = "true";
                Schema.Rows.Add(_columnName);

                _columnName = Schema.NewRow();
                _columnName["ColumnName"] = "_IsLast";
                _columnName["DataTypeName"] = "bit";
                _columnName["ColumnSize"] = "0";
                _columnName["NumericPrecision"] = "0";
                _columnName["NumericScale"] = "0";
                _columnName["AllowDBNull"] = "true";
                Schema.Rows.Add(_columnName);

                var _columnName2 = Schema.NewRow();
                _columnName2["ColumnName"] = "_AppendTime";
                _columnName2["DataTypeName"] = "nvarchar";
                _columnName2["ColumnSize"] = "29";
                _columnName2["NumericPrecision"] = "0";
                _columnName2["NumericScale"] = "0";
                _columnName2["AllowDBNull"] = "true";
                Schema.Rows.Add(_columnName2);

                var _columnName3 = Schema.NewRow();
                _columnName3["ColumnName"] = "_Hash";
                _columnName3["DataTypeName"] = "nvarchar";
                // A width of 40 fits the 40 hex digits of a SHA-1 digest that the hash update
                // stores once it strips the "0x" prefix.
                _columnName3["ColumnSize"] = "40";
                _columnName3["NumericPrecision"] = "0";
                _columnName3["NumericScale"] = "0";
                _columnName3["AllowDBNull"] = "true";
                Schema.Rows.Add(_columnName3);
            }
            return Schema;
        }

        public async Task CreateTableAndSaveData(string TableName, LogManager.RouteInfo routeInfo)
        {
            // Reads as (count <= 4 && keepHistory) || !keepHistory, so it is true when history is
            // off. With history on, it is true when Schema names at most four of the history
            // columns; after one GetSchema call the count is exactly 4.
            var UserTableStructure = Schema.AsEnumerable().Select(m => m.Field<string>("ColumnName").ToString()).Count(m => new[] { "_UserName", "_IsLast", "_AppendTime", "_Hash" }.Contains(m)) <= 4 && keepHistory || !keepHistory;
            // The table is scripted and created with collation Arabic_CI_AS before any data is
            // written.
            Helper.ExecSqlNonQuery(Helper.GetCreateTableScript(Schema, TableName, true, "Arabic_CI_AS", UserTableStructure));
            using (SqlConnection destinationConnection = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString))
            {
                destinationConnection.Open();
                // Without history the load replaces the table's contents. With history every
                // existing row is marked _IsLast = 0, so that only the batch about to be inserted
                // counts as current. OBJECT_ID skips both when the table does not exist.
                if (!keepHistory)
                    new SqlCommand($"IF OBJECT_ID('{TableName}', 'U') IS NOT NULL truncate table {TableName}", destinationConnection).ExecuteNonQuery();
                else
                    new SqlCommand($"IF OBJECT_ID('{TableName}', 'U') IS NOT NULL UPDATE {TableName} SET _IsLast = 0", destinationConnection).ExecuteNonQuery();

                // Built from a connection string, so SqlBulkCopy opens its own connection,
                // separate from destinationConnection.
                SqlBulkCopy bulkData = new SqlBulkCopy(destinationConnection.ConnectionString);
                // A timeout of 0 removes the time limit for large files.
                bulkData.BulkCopyTimeout = 0;//infinity
                bulkData.DestinationTableName = TableName;

                // Every new row gets the same user, _IsLast = true and one Persian date string
                // taken once before the loop. _Hash is left null because SQL computes it after the
                // insert.
                if (keepHistory)
                {
                    var now = CommonUtils.PersianDateTimeString(DateTime.Now);
                    this.Data.Columns.Add("_UserName", typeof(string));
                    this.Data.Columns.Add("_IsLast", typeof(bool));
                    this.Data.Columns.Add("_AppendTime", typeof(string));
                    this.Data.Columns.Add("_Hash", typeof(string));

                    for (var j = 0; j < this.Data.Rows.Count; j++)
                    {
                        var dr = this.Data.Rows[j];
                        dr["_UserName"] = user.Username;
                        dr["_IsLast"] = true;
                        dr["_AppendTime"] = now;
                        dr["_Hash"] = null;
                    }
                }

                // Without column mappings, columns are matched by ordinal: the file's columns come
                // first, then _UserName, _IsLast, _AppendTime and _Hash.
                await bulkData.WriteToServerAsync(this.Data);

                if (keepHistory)
                {
                    // Bracketed names of every non-history column, which become the content that
                    // is hashed.
                    var selectColumns = Schema.AsEnumerable().Select(m => "[" + m.Field<string>("ColumnName").ToString() + "]").Where(m => !new[] { "[_UserName]", "[_IsLast]", "[_AppendTime]", "[_Hash]" }.Contains(m)).ToList();

                    // For each current row, FOR XML RAW renders the selected columns of that row
                    // as XML, and SHA1 hashes it. fn_varbintohexstr yields "0x" followed by 40 hex
                    // digits, and SUBSTRING from position 3 drops the prefix.
                    new SqlCommand($"UPDATE [{TableName}] SET _Hash = SUBSTRING(master.dbo.fn_varbintohexstr(hashbytes('SHA1', (select {string.Join(", ", selectColumns)} for xml raw))), 3, 42) where _IsLast = 1", destinationConnection).ExecuteNonQuery();
                    // Deletes older rows whose hash occurs at least twice in the table. Reloading
                    // an unchanged row leaves only its new copy. Rows with a null _Hash never
                    // match and stay.
                    new SqlCommand($@"DELETE h FROM {TableName} as h WHERE _IsLast = 0
                                                      AND (SELECT COUNT(*) FROM {TableName} f WHERE f._Hash = h._Hash) >= 2", destinationConnection).ExecuteNonQuery();
                }

                bulkData.Close();
                destinationConnection.Close();
            }
        }

        /// <summary>
        /// The format is chosen from the original filename's extension, while Data Source points at
        /// savedFileName. HDR=YES treats the first row as headers. IMEX=1 with
        /// ImportMixedTypes=Text reads mixed columns as text after sampling 1000 rows. Any other
        /// extension leaves only the provider in the string.
        /// </summary>
        public void GetSchemaExcel(string savedFileName, string sheetName, string filename)
        {
            string strconn = @"Provider=Microsoft.ACE.OLEDB." + AceProvider + ".0;";
            if (System.IO.Path.GetExtension(filename).ToLower() == ".xls")
                strconn += @"Extended Properties='Excel 8.0;HDR=YES;Imex=1;ImportMixedTypes=Text;TypeGuessRows=1000;';Data Source=" + savedFileName + ";";
            else if (System.IO.Path.GetExtension(filename).ToLower() == ".xlsx")
                strconn += @"Extended Properties='Excel 12.0 Xml;HDR=YES;Imex=1;ImportMixedTypes=Text;TypeGuessRows=1000;';Data Source=" + savedFileName + ";";
            else if (System.IO.Path.GetExtension(filename).ToLower() == ".mdb")
                strconn += @"Data Source=" + savedFileName + ";";

            OleDbConnection conn = new OleDbConnection(strconn);
            conn.Open();

            var org = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);

            // Worksheets are addressed as "[name$]", so sheetName must be the bare sheet name.
            var cmd = new OleDbCommand("select * from [" + sheetName + "$]") { Connection = conn };
            var adapter = new OleDbDataAdapter(cmd);
            Data = new DataTable();
            adapter.Fill(Data);

            // A second execution with SchemaOnly returns column metadata rather than rows, and
            // GetSchemaTable turns it into the Schema table.
            OleDbDataReader reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
            Schema = reader.GetSchemaTable();
            reader.Close();

            if (conn.State != ConnectionState.Closed)
                conn.Close();
        }

        void GetSchemaCsv(string FilePath, bool FirstRowIsHeader)
        {
            // The whole file is read into memory; rows and schema both come from the parsed text.
            var readdedFile = File.ReadAllText(FilePath);
            Data = BLL.WebResource.Parser.csvParser.Parse(readdedFile);
            Schema = WebSchemaV2.getSchema_impl(Data);
        }

        /// <summary>
        /// Holds no handles between calls, since the connections are opened and closed inside the
        /// loading and saving methods.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
