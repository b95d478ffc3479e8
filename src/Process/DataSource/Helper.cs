/*
 * Builds and runs SQL Server DDL for data source tables, and maps SQL Server type names to .NET
 * types, tabular-model types, JSON labels and size/precision flags. Schema tables from ADO.NET
 * readers pass through AddMissedColumns and the per-column formatters into CREATE TABLE scripts
 * wrapped in BEGIN TRANSACTION/COMMIT. The static schema field supplies the owner prefix for
 * generated statements. RefreshDataTable loads a tbl_DataSources record and lets GetProvider
 * choose a schema provider from its Type code; FetchData then stores the schema XML, names the
 * table if needed, has the provider fill it, clears query caches and re-signs the record.
 * changeSchemaV2 applies column edits by renaming in place or by rebuilding through a temporary
 * copy, then rewrites chart and relation text that refers to renamed columns.
 */
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// Static-only helper with no instance state; the one shared mutable value is the public schema
    /// field read by the DDL builders below.
    /// </summary>
    public class Helper
    {
        /// <summary>
        /// Returns password unchanged unless it is exactly the eight-asterisk mask and id is
        /// positive. In that case it loads data source id, decodes its Detail with
        /// DataSourceDetailNew and decodes the stored Password through the Security helper using
        /// info, so a form that sends back the mask keeps the saved password. A null or empty
        /// password is returned as given.
        /// </summary>
        public static string GetPassword(long id, string password, Log.LogManager.RouteInfo info)
        {
            if (!string.IsNullOrEmpty(password) && password.Equals("********") && id > 0)
                using (var db = new DashboardAppDataEntities())
                {
                    // Find returns null for an unknown id, so ds.Detail would then throw
                    // NullReferenceException.
                    var ds = db.tbl_DataSources.Find(id);
                    var detail = DataSourceDetailNew.Decode(ds.Detail);
                    var p = Security.Obfuscator.DeObfuscate(detail.Password, info);
                    return p;
                }

            return password;
        }

        /// <summary>
        /// Same mask rule for web resource data sources, but the password comes straight from
        /// WebResourceDetail.Decode with no second decoding step. A null id makes id &gt; 0 false,
        /// so the input password is returned.
        /// </summary>
        public static string GetPasswordWep(string password, int? id, Log.LogManager.RouteInfo routeInfo)
        {
            if (!string.IsNullOrEmpty(password) && password.Equals("********") && id > 0)
                using (var db = new DashboardAppDataEntities())
                {
                    // The id > 0 test above guarantees id has a value, so this cast cannot throw;
                    // Find is keyed by long.
                    var ds = db.tbl_DataSources.Find((long)id);
                    var detail = WebResourceDetail.Decode(ds.Detail, routeInfo);
                    var p = detail.Password;
                    return p;
                }

            return password;
        }

        /// <summary>
        /// Owner schema pasted into every table reference built by this class; changing it changes
        /// all generated DDL, renames and drops.
        /// </summary>
        public static string schema = "dbo";

        /// <summary>
        /// Wraps sqlSelect in SET FMTONLY ON/OFF so the server returns only result metadata, then
        /// turns the reader's schema table into a CREATE TABLE script for tableName. The connection
        /// is opened here and closed in finally on success or exception, so it must be passed in
        /// closed, because SqlConnection.Open throws on an already open connection.
        /// </summary>
        private static string GetCreateTableFromSqlCode(string sqlSelect, string tableName, SqlConnection con)
        {
            var command = new SqlCommand("SET FMTONLY ON;\r\n" + sqlSelect + "\r\nSET FMTONLY OFF;", con);
            try
            {
                con.Open();
                var sqlReader = command.ExecuteReader();
                // This local shadows the static schema field inside this method; it holds one
                // metadata row per result column.
                var schema = sqlReader.GetSchemaTable();
                // The reader is closed before the script is built, so GetCreateTableScript works
                // only on the detached DataTable.
                sqlReader.Close();
                return GetCreateTableScript(schema, tableName);
            }
            finally
            {
                if (con.State == ConnectionState.Open) con.Close();
            }
        }

        /// <summary>
        /// Produces a script that creates tableName under the schema field, with one column per row
        /// of dt, inside BEGIN TRANSACTION ... COMMIT. dt is modified first: AddMissedColumns may
        /// add DataTypeName and IsIdentity columns. tableName is inserted verbatim, so it must
        /// already be a plain or bracketed identifier.
        /// </summary>
        public static string GetCreateTableScript(DataTable dt, string tableName,
            bool ConvertDatatimeToText = false, string Collation = "Arabic_CI_AS", bool DropIfExist = true)
        {
            // Ensures DataTypeName exists so GetColumnSql can read it, even for schema tables that
            // carry only .NET DataType values.
            AddMissedColumns(dt);
            var ss = string.Empty;
            var sb = new StringBuilder();

            // In T-SQL an IF without BEGIN governs only the next statement. In the drop form it
            // guards just the DROP and CREATE always runs; in the else form it guards the CREATE,
            // so an existing table is kept.
            if (DropIfExist)
                sb.AppendFormat("IF OBJECT_ID('{0}', 'U') IS NOT NULL DROP TABLE {0};\r\n" +
                                "CREATE TABLE [" + schema + "].{0} \r\n(\r\n", tableName);
            else
                sb.AppendFormat("IF OBJECT_ID('{0}', 'U') IS NULL \r\n" +
                                "CREATE TABLE [" + schema + "].{0} \r\n(\r\n", tableName);

            // Each column line from GetColumnSql ends with ",\r\n". The last one has the comma and
            // line break trimmed so the list closes cleanly. Example with two rows: "\t[A] int ...
            // NULL,\r\n" then "\t[B] nvarchar(50) ... NOT NULL", followed by "\r\n)".
            for (var i = 0; i < dt.Rows.Count; i++)
            {
                ss = GetColumnSql(dt.Rows[i], ConvertDatatimeToText, Collation);
                sb.AppendFormat(i < dt.Rows.Count - 1 ? ss : ss.TrimEnd(new[] { ',', '\r', '\n' }));
            }

            sb.AppendFormat("\r\n)");

            var ss5 = "";
            return "BEGIN TRANSACTION; " + sb + ss5 + " COMMIT; ";
        }

        /// <summary>
        /// Variant that never drops: it creates the table only when OBJECT_ID finds none. It joins
        /// column definitions with ", " instead of trimming a trailing comma, and uses
        /// GetColumnSqlV2, which passes precision and scale through without the decimal scale cap.
        /// </summary>
        public static string GetCreateTableScriptV2(DataTable dt, string tableName, bool ConvertDatatimeToText = false,
            string Collation = "Arabic_CI_AS")
        {
            AddMissedColumns(dt);
            var ss = string.Empty;
            var sb = new StringBuilder();

            sb.AppendFormat("IF OBJECT_ID('{0}', 'U') IS NULL \r\n" +
                            "CREATE TABLE [" + schema + "].{0} \r\n(\r\n", tableName);

            // One definition per schema row in row order. dt needs at least one row; otherwise the
            // column list is empty and CREATE TABLE ... () is not valid T-SQL.
            var ss2 = dt.AsEnumerable()
                .Select(row => GetColumnSqlV2(row, ConvertDatatimeToText, Collation))
                .ToList();
            sb.Append(string.Join(", ", ss2));

            sb.AppendFormat("\r\n)");

            return "BEGIN TRANSACTION; " + sb + " COMMIT; ";
        }

        private static bool CanInsertInIndex(DataRow dr, bool ConvertDatatimeToText, string Collation)
        {
            var sb = new StringBuilder();

            var size = int.Parse(dr["ColumnSize"].ToString());
            var precision = int.Parse(dr["NumericPrecision"].ToString());
            var typeName = dr["DataTypeName"].ToString();
            if (typeName.Equals("char", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("varchar", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("nchar", StringComparison.InvariantCultureIgnoreCase) && size <= 4000) return true;

            if (typeName.Equals("nvarchar", StringComparison.InvariantCultureIgnoreCase) && size <= 4000) return true;

            if (typeName.Equals("decimal", StringComparison.InvariantCultureIgnoreCase) && precision <= 18) return true;

            if (typeName.Equals("numeric", StringComparison.InvariantCultureIgnoreCase) && precision <= 18) return true;

            if (typeName.Equals("int", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("bigint", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("smallint", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("tinyint", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("float", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("real", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("bit", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("money", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("smallmoney", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("date", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("time", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("datetime", StringComparison.InvariantCultureIgnoreCase)) return true;

            if (typeName.Equals("datetime2", StringComparison.InvariantCultureIgnoreCase)) return true;

            return false;
        }

        /// <summary>
        /// Formats one schema row as a tab-indented column definition ending in ",\r\n": the
        /// bracketed name with "]" doubled, the type, a size or precision suffix, an optional
        /// COLLATE clause for char, varchar, nchar and nvarchar, then NULL or NOT NULL from
        /// AllowDBNull. Argument {3} is always empty and {5} is placed before it, so the written
        /// order is name, type, suffix, collation, null rule.
        /// </summary>
        private static string GetColumnSql(DataRow dr, bool ConvertDatatimeToText, string Collation)
        {
            var sb = new StringBuilder();

            // ColumnSize must parse as an int; a DBNull value converts to an empty string and
            // int.Parse then throws FormatException.
            var size = int.Parse(dr["ColumnSize"].ToString());
            var typeName = dr["DataTypeName"].ToString();
            var name = dr["ColumnName"].ToString();
            var ColumnScale = dr["NumericScale"].ToString();
            var ColumnPrecision = dr["NumericPrecision"].ToString();

            // Only the exact lowercase "decimal" is adjusted: scale above 8 is capped at 8 while
            // precision is kept, so decimal(38,12) becomes decimal(38,8). Values that fail
            // TryParse become 0. numeric columns pass through unchanged.
            if (typeName == "decimal")
            {
                var ColumnPrecisionInt = 0;
                var ColumnScaleInt = 0;
                int.TryParse(ColumnScale, out ColumnScaleInt);
                int.TryParse(ColumnPrecision, out ColumnPrecisionInt);
                if (ColumnScaleInt > 8) ColumnScaleInt = 8;
                ColumnScale = ColumnScaleInt.ToString();
                ColumnPrecision = ColumnPrecisionInt.ToString();
            }

            // Types that HasSize marks get "(n)", and any size over 4000 is written as MAX:
            // nvarchar of size 8000 gives nvarchar(MAX), size 50 gives nvarchar(50). Otherwise
            // decimal and numeric get "(p,s)". With ConvertDatatimeToText, datetime becomes
            // nvarchar(30) with no extra suffix, because HasSize("datetime") is false. The
            // HasSize, HasPrecision and HasScale lookups are case-sensitive, so upper-case type
            // names get no suffix.
            sb.AppendFormat("\t[{0}] {1}{2} {5} {3} {4},\r\n",
                name.Replace("]", "]]"),
                ConvertDatatimeToText && typeName.Equals("datetime", StringComparison.OrdinalIgnoreCase)
                    ? "nvarchar(30)"
                    : typeName,
                HasSize(typeName)
                    ? "(" + (size > 4000 ? "MAX" : size.ToString()) + ")"
                    : HasPrecision(typeName)
                        ? "(" + ColumnPrecision + (HasScale(typeName) ? "," + ColumnScale : "") + ")"
                        : "",
                ""
                , dr["AllowDBNull"].ToString().ToLower() == "true" ? "NULL" : "NOT NULL"
                , typeName.Equals("nvarchar") || typeName.Equals("nchar") || typeName.Equals("varchar") ||
                  typeName.Equals("char")
                    ? " COLLATE " + Collation + " "
                    : ""
            );

            return sb.ToString();
        }

        /// <summary>
        /// Same definition without the tab, trailing comma or line break, because
        /// GetCreateTableScriptV2 joins the pieces itself. Precision and scale are taken straight
        /// from the row with no cap, so decimal(38,12) stays (38,12).
        /// </summary>
        private static string GetColumnSqlV2(DataRow dr, bool ConvertDatatimeToText, string Collation)
        {
            var sb = new StringBuilder();

            var size = int.Parse(dr["ColumnSize"].ToString());
            var typeName = dr["DataTypeName"].ToString();
            var name = dr["ColumnName"].ToString();

            sb.AppendFormat("[{0}] {1}{2} {5} {3} {4}",
                name.Replace("]", "]]"),
                ConvertDatatimeToText && typeName.Equals("datetime", StringComparison.OrdinalIgnoreCase)
                    ? "nvarchar(30)"
                    : typeName,
                HasSize(typeName)
                    ? "(" + (size > 4000 ? "MAX" : size.ToString()) + ")"
                    : HasPrecision(typeName)
                        ? "(" + dr["NumericPrecision"] + (HasScale(typeName) ? "," + dr["NumericScale"] : "") + ")"
                        : "",
                ""
                , dr["AllowDBNull"].ToString().ToLower() == "true" ? "NULL" : "NOT NULL"
                , typeName.Equals("nvarchar") || typeName.Equals("nchar") || typeName.Equals("varchar") ||
                  typeName.Equals("char")
                    ? " COLLATE " + Collation + " "
                    : ""
            );

            return sb.ToString();
        }

        /// <summary>
        /// Maps an integer type code, given as text, to a SQL Server type name. Codes not listed
        /// fall to nvarchar, and text that is not an integer makes int.Parse throw FormatException.
        /// Results mix upper and lower case; the ordinal lookups in HasSize, HasPrecision and
        /// HasScale do not match "DECIMAL", "NVARCHAR" or the other upper-case names.
        /// </summary>
        public static string getSqlserverTypeFromMysql(string typeCode)
        {
            switch (int.Parse(typeCode))
            {
                case 0: return "DECIMAL";
                case 1: return "int";
                case 2: return "int";
                case 3: return "bigint";
                case 4: return "float";
                case 5: return "float";
                case 6: return "null";
                case 7: return "DATETIME";
                case 8: return "bigint";
                case 9: return "bigint";
                case 10: return "date";
                case 11: return "TIME";
                case 12: return "DATETIME";
                case 13: return "int";
                case 14: return "date";
                case 247: return "int";
                case 249: return "IMAGE";
                case 250: return "VARBINARY";
                case 251: return "VARBINARY";
                case 252: return "NVARCHAR";
                case 253: return "nvarchar";
                case 254: return "nvarchar";
                case 255: return "nvarchar";
                default: return "nvarchar";
            }
        }

        public static void changeSchema(long id, List<DataSources.SchemaEntry> schema)
        {
            using (var db = new DashboardAppDataEntities())
            {
            }
        }

        /// <summary>
        /// Applies the column edits in tableschema to the physical table of data source id. Each
        /// entry's name is matched against the stored schema XML. Any type or nullability change
        /// forces a full rebuild through a tmp_ copy, while pure renames run sp_rename column by
        /// column. Afterwards the stored Schema XML is re-read from the live table, the record is
        /// re-signed and saved, and chart and relation text referring to renamed columns is
        /// rewritten.
        /// </summary>
        public static void changeSchemaV2(long id, List<DataSources.SchemaEntry> tableschema)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var datasource = db.tbl_DataSources.Find(id);

                // An empty stored schema stops the edit before any SQL runs.
                if (string.IsNullOrEmpty(datasource.Schema)) throw new Exception("Schema is empty!");

                var ds = new DataSet();
                // The stored XML is a reader schema table, which ADO.NET names SchemaTable, so
                // that is the table read back here.
                ds.ReadXml(new StringReader(datasource.Schema));

                var currentSchema = ds.Tables["SchemaTable"].AsEnumerable()
                    .Select(row => new DataSources.SchemaEntry
                    {
                        name = row["ColumnName"].ToString(),
                        type = DataSources.SchemaEntry.GetType(row),
                        allowNulls = row["AllowDBNull"].ToString().ToLower() == "true"
                    }).ToList();

                // Inner join on the current column name. Entries whose name is not in the stored
                // schema drop out of ee, so they cause no rename, take no part in the rebuild
                // decision and get no reference rewrite. changeName uses ordinal equality, so a
                // case-only rename counts as a change.
                var ee = tableschema.Join(currentSchema, n => n.name, o => o.name,
                        (n, o) => new
                        {
                            currentName = n.name,
                            newName = n.newName,
                            type = n.type,
                            currentType = o.type,
                            changeType = !o.type.Equals(n.type),
                            changeNull = o.allowNulls != n.allowNulls,
                            changeName = !n.name.Equals(n.newName),
                        })
                    .ToList();

                // One type or nullability difference on any matched column switches the whole edit
                // to the rebuild path, which also applies every rename through the new column
                // names.
                var ct = ee.Any(m => m.changeType || m.changeNull);
                if (!ct)
                {
                    // Example: name "Qty" with newName "Amount" on table dsc_X gives EXEC
                    // sp_RENAME 'dbo.dsc_X.Qty' , 'Amount', 'COLUMN'. Single quotes in names are
                    // doubled because the names sit inside string literals.
                    var ll = ee.Where(m => m.changeName)
                        .Select(m => string.Format(
                            "EXEC sp_RENAME '" + schema + ".{0}.{2}' , '{1}', 'COLUMN'"
                            , datasource.TableName
                            , m.newName?.Replace("'", "''")
                            , m.currentName?.Replace("'", "''")
                        ))
                        .ToList();
                    if (ll.Count > 0)
                    {
                        var script = string.Join("; ", ll);
                        // CommandTimeout on the context is in seconds, so the rename batch may run
                        // up to thirty minutes.
                        db.Database.CommandTimeout = 1800;
                        db.Database.ExecuteSqlCommand(script);
                    }
                }

                if (ct)
                    using (var con = new SqlConnection(new DashboardAppDataEntities().Database.Connection
                               .ConnectionString))
                    {
                        con.Open();
                        var command = new SqlCommand(
                            "select top 1 * from [" + schema + "]." + datasource.TableName, con);
                        // SchemaOnly returns column metadata without rows, so this gives the live
                        // column list, which can differ from the stored XML.
                        var sqlReader = command.ExecuteReader(CommandBehavior.SchemaOnly);
                        var schemaTable = sqlReader.GetSchemaTable();
                        sqlReader.Close();

                        // Live columns the caller did not list are appended unchanged (same name,
                        // current type and nullability) so the rebuilt table keeps them; without
                        // this step the copy would carry only the listed columns. The caller's
                        // list is mutated.
                        var removedColumns = schemaTable.AsEnumerable()
                            .Where(m => !tableschema.Any(s => s.name == m["ColumnName"].ToString()))
                            .ToList();
                        tableschema.AddRange(
                            removedColumns.Select(row => new DataSources.SchemaEntry
                            {
                                name = row["ColumnName"].ToString(),
                                newName = row["ColumnName"].ToString(),
                                type = DataSources.SchemaEntry.GetType(row),
                                allowNulls = row["AllowDBNull"].ToString().ToLower() == "true"
                            }));

                        // Type strings, including those derived from live columns, are pasted into
                        // both the DDL and the convert() calls. Each must therefore pass
                        // IsColumnType: one identifier with an optional (n), (max) or (p,s)
                        // suffix.
                        if (tableschema.Any(m => !IsColumnType(m.type)))
                            throw new Exception("Invalid column type!");

                        // Example: entry Qty to Amount, type int, allowNulls false gives the
                        // column "[Amount] int not null" here and the select item "convert(int,
                        // [Qty])" below.
                        var newColumns = tableschema.Select(m => string.Format("[{0}] {1} {2}",
                            m.newName?.Replace("]", "]]"), m.type, m.allowNulls ? "NULL" : "not null"));

                        var currentColumns = tableschema.Select(m => "[" + m.newName?.Replace("]", "]]") + "]");

                        var newColumnFromOldColumn = tableschema.Select(m =>
                            string.Format("convert({0}, [{1}])", m.type, m.name?.Replace("]", "]]")));

                        var newTableCommand = string.Format(
                            "create table " + schema + ".[tmp_{0}] ({1});"
                            , datasource.TableName
                            , string.Join(", ", newColumns));

                        // The insert column list and the select list both follow tableschema
                        // order, so each converted old column lands in its new name. tablock is
                        // taken on the target and nolock is read on the source.
                        var copyDataCommand = string.Format(
                            "insert into " + schema + ".[tmp_{0}] with(tablock) ({1}) select {2} from " + schema +
                            ".{0} with(nolock);"
                            , datasource.TableName
                            , string.Join(", ", currentColumns)
                            , string.Join(", ", newColumnFromOldColumn));

                        var oldDropCommand = "DROP TABLE " + schema + "." + datasource.TableName + ";";

                        var renameTableCommand =
                            string.Format("EXECUTE sp_rename N'" + schema + ".tmp_{0}', N'{0}', 'OBJECT';",
                                datasource.TableName);

                        // Create tmp_<table>, copy, drop the original, then rename tmp_<table>
                        // back. The four steps are sent as one command between BEGIN TRANSACTION
                        // and COMMIT, so the table keeps its name after the rebuild.
                        var command2 = new SqlCommand(
                            "BEGIN TRANSACTION; "
                            + newTableCommand
                            + copyDataCommand
                            + oldDropCommand
                            + renameTableCommand
                            + " COMMIT; "
                            , con);

                        // A timeout of 0 removes the client-side time limit for the copy.
                        command2.CommandTimeout = 0;
                        command2.ExecuteNonQuery();
                    }

                // Runs after both paths: re-reads the live schema, removes the internal columns
                // and stores it as XML, so the record reflects the current names and types.
                using (var con = new SqlConnection(new DashboardAppDataEntities().Database.Connection
                           .ConnectionString))
                {
                    con.Open();
                    var command = new SqlCommand("select top 1 * from [" + schema + "]." + datasource.TableName,
                        con);
                    var reader = command.ExecuteReader(CommandBehavior.SchemaOnly);
                    var schemaTable = reader.GetSchemaTable();
                    cleanInternalColumn(schemaTable);


                    var guids = new StringWriter();
                    schemaTable.WriteXml(guids);
                    datasource.Schema = guids.GetStringBuilder().ToString();
                    // Sign is recomputed after Schema changes and before SaveChanges, the same
                    // order ClearDatasource and FetchData use.
                    datasource.Sign = Security.Integrity.Instance.CalcSign(datasource);
                    db.SaveChanges();
                    reader.Close();
                }

                // For each rename, builds updates that replace "[id<id>].[old]" with
                // "[id<id>].[new]" in five tbl_Charts columns and two tbl_DatasourceInterRelation
                // columns. Example: id 7 with Qty renamed to Amount turns "[id7].[Qty]" into
                // "[id7].[Amount]". Single quotes are doubled because the names sit inside N'...'
                // literals.
                var script2 = ee.Where(m => m.changeName)
                    .Select(m =>
                    {
                        return string.Format(@"
                                                                        update  [dbo].[tbl_Charts] set [SeriesLevel] = replace([SeriesLevel], N'[id{0}].[{1}]', N'[id{0}].[{2}]'),
                                                                            [Measurs] = replace([Measurs], N'[id{0}].[{1}]', N'[id{0}].[{2}]'),
                                                                            [Provisions] = replace([Provisions], N'[id{0}].[{1}]', N'[id{0}].[{2}]'),
                                                                            [Detail] = replace([Detail], N'[id{0}].[{1}]', N'[id{0}].[{2}]'),
                                                                            [Hierarchies] = replace([Hierarchies], N'[id{0}].[{1}]', N'[id{0}].[{2}]');
                                                                        update  [dbo].[tbl_DatasourceInterRelation] set
                                                                            [LeftColumnName] = replace([LeftColumnName], N'[id{0}].[{1}]', N'[id{0}].[{2}]'),
                                                                            [RightColumnName] = replace([RightColumnName], N'[id{0}].[{1}]', N'[id{0}].[{2}]');"
                            , id
                            , m.currentName?.Replace("'", "''")
                            , m.newName?.Replace("'", "''"));
                    }).ToList();
                if (script2.Count > 0)
                {
                    Debugger.LogString(string.Join("", script2));
                    db.Database.ExecuteSqlCommand(string.Join("", script2));
                }
            }
        }

        /// <summary>
        /// Accepts an identifier of letters, digits and underscores that does not start with a
        /// digit. It may be followed by one parenthesised integer or "max", optionally with a comma
        /// and a second integer, and surrounding whitespace is allowed. \z anchors to the true end,
        /// so a trailing newline fails. Examples: "int", "nvarchar(max)" and "decimal(18, 2)" pass;
        /// "int; x" and "nvarchar(" fail. Null returns false.
        /// </summary>
        private static bool IsColumnType(string type)
        {
            return type != null && Regex.IsMatch(type,
                @"^\s*[A-Za-z_][A-Za-z0-9_]*\s*(\(\s*(\d+|max)\s*(,\s*\d+\s*)?\))?\s*\z",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Removes the rows for the two listed internal column names. It iterates from the end so a
        /// deletion never shifts rows still to be visited, and AcceptChanges then drops rows marked
        /// Deleted so the XML written afterwards no longer contains them.
        /// </summary>
        public static void cleanInternalColumn(DataTable schemaTable)
        {
            for (var i = schemaTable.Rows.Count - 1; i >= 0; i--)
            {
                var row = schemaTable.Rows[i];
                if (row["ColumnName"].ToString() == "_IntervalId" || row["ColumnName"].ToString() == "solmerio_partition_number")
                    row.Delete();
            }

            schemaTable.AcceptChanges();
        }

        /// <summary>
        /// Adds SQL Server-style columns to a schema table that lacks them. If DataTypeName is
        /// absent, it is added and filled per row from the .NET type in DataType: signed and
        /// unsigned types share a SQL name (UInt32 gives int, UInt64 gives bigint), and unknown
        /// types give nvarchar. If IsIdentity is absent, it is added as a string column defaulting
        /// to "false". A table that already has DataTypeName keeps its values untouched.
        /// </summary>
        public static void AddMissedColumns(DataTable schema)
        {
            if (schema.Columns.IndexOf("DataTypeName") == -1)
            {
                schema.Columns.Add("DataTypeName", typeof(string));
                for (var i = 0; i < schema.Rows.Count; i++)
                {
                    var row = schema.Rows[i];
                    // Every row needs a Type in DataType; a DBNull value makes this cast throw
                    // InvalidCastException.
                    var typeOrg = (Type)row["DataType"];
                    switch (typeOrg.FullName)
                    {
                        case "System.String":
                            row["DataTypeName"] = "nvarchar";
                            break;
                        case "System.Object":
                            row["DataTypeName"] = "sql_variant";
                            break;
                        case "System.UInt16":
                        case "System.Int16":
                        case "System.UInt32":
                        case "System.Int32":
                            row["DataTypeName"] = "int";
                            break;
                        case "System.UInt64":
                        case "System.Int64":
                            row["DataTypeName"] = "bigint";
                            break;
                        case "System.Single":
                            row["DataTypeName"] = "real";
                            break;
                        case "System.Double":
                            row["DataTypeName"] = "float";
                            break;
                        case "System.Decimal":
                            row["DataTypeName"] = "decimal";
                            break;
                        case "System.Char":
                            row["DataTypeName"] = "sql_variant ";
                            break;
                        case "System.SByte":
                        case "System.Byte":
                            row["DataTypeName"] = "tinyint";
                            break;
                        case "System.Boolean":
                            row["DataTypeName"] = "bit";
                            break;
                        case "System.DateTime":
                            row["DataTypeName"] = "datetime";
                            break;
                        default:
                            row["DataTypeName"] = "nvarchar";
                            break;
                    }

                    if (typeOrg.FullName.Equals("String"))
                        row["DataTypeName"] = "nvarchar";
                }
            }

            if (schema.Columns.IndexOf("IsIdentity") == -1)
            {
                var col = new DataColumn("IsIdentity", typeof(string));
                col.DefaultValue = "false";
                schema.Columns.Add(col);
            }
        }


        /// <summary>
        /// Drops the data source's physical table if OBJECT_ID finds it, then empties Schema,
        /// recomputes Sign over the cleared record, removes all its tbl_IntervalFetchHistory rows
        /// and saves once. TableName is kept, so a later FetchData reuses that name instead of
        /// generating a new one. The id must exist, because Find returns null otherwise.
        /// </summary>
        public static async Task ClearDatasource(DashboardAppDataEntities db, int id)
        {
            var ds = db.tbl_DataSources.Find((long)id);
            // With no table name only the record and its history are cleared; no SQL is sent.
            if (!string.IsNullOrEmpty(ds.TableName))
                await db.Database.ExecuteSqlCommandAsync(string.Format(
                    "IF OBJECT_ID('{0}', 'U') IS not NULL \r\n" +
                    " drop table [" + schema + "].[{0}]", ds.TableName));
            ds.Schema = "";
            ds.Sign = Security.Integrity.Instance.CalcSign(ds);
            var hasHistory = db.tbl_IntervalFetchHistory.Where(m => m.DatasourceId == ds.Id).ToList();
            db.tbl_IntervalFetchHistory.RemoveRange(hasHistory);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Answers from a fixed table whether a SQL Server type takes a length suffix. The lookup
        /// is case-sensitive, so unknown or differently cased names give false. The dictionary is
        /// rebuilt on every call.
        /// </summary>
        public static bool HasSize(string dataType)
        {
            var hasSize = new Dictionary<string, bool>();
            hasSize.Add("bigint", false);
            hasSize.Add("binary", true);
            hasSize.Add("bit", false);
            hasSize.Add("char", true);
            hasSize.Add("date", false);
            hasSize.Add("datetime", false);
            hasSize.Add("datetime2", false);
            hasSize.Add("datetimeoffset", false);
            hasSize.Add("decimal", false);
            hasSize.Add("float", false);
            hasSize.Add("geography", false);
            hasSize.Add("geometry", false);
            hasSize.Add("hierarchyid", false);
            hasSize.Add("image", true);
            hasSize.Add("int", false);
            hasSize.Add("money", false);
            hasSize.Add("nchar", true);
            hasSize.Add("ntext", true);
            hasSize.Add("numeric", false);
            hasSize.Add("nvarchar", true);
            hasSize.Add("real", false);
            hasSize.Add("smalldatetime", false);
            hasSize.Add("smallint", false);
            hasSize.Add("smallmoney", false);
            hasSize.Add("sql_variant", false);
            hasSize.Add("sysname", false);
            hasSize.Add("text", true);
            hasSize.Add("time", false);
            hasSize.Add("timestamp", false);
            hasSize.Add("tinyint", false);
            hasSize.Add("uniqueidentifier", false);
            hasSize.Add("varbinary", true);
            hasSize.Add("varchar", true);
            hasSize.Add("xml", false);
            return hasSize.ContainsKey(dataType) && hasSize[dataType];
        }

        /// <summary>
        /// Maps a SQL Server type name to a .NET Type from a fixed table, returning typeof(string)
        /// for unlisted or differently cased names.
        /// </summary>
        public static Type GetNetType(string dataType)
        {
            var hasSize = new Dictionary<string, Type>();
            hasSize.Add("bigint", typeof(int));
            hasSize.Add("binary", typeof(int));
            hasSize.Add("bit", typeof(bool));
            hasSize.Add("char", typeof(int));
            hasSize.Add("date", typeof(DateTime));
            hasSize.Add("datetime", typeof(DateTime));
            hasSize.Add("datetime2", typeof(DateTime));
            hasSize.Add("datetimeoffset", typeof(DateTime));
            hasSize.Add("decimal", typeof(long));
            hasSize.Add("float", typeof(float));
            hasSize.Add("geography", typeof(int));
            hasSize.Add("geometry", typeof(int));
            hasSize.Add("hierarchyid", typeof(int));
            hasSize.Add("image", typeof(byte[]));
            hasSize.Add("int", typeof(int));
            hasSize.Add("money", typeof(int));
            hasSize.Add("nchar", typeof(string));
            hasSize.Add("ntext", typeof(string));
            hasSize.Add("numeric", typeof(int));
            hasSize.Add("nvarchar", typeof(string));
            hasSize.Add("real", typeof(float));
            hasSize.Add("smalldatetime", typeof(DateTime));
            hasSize.Add("smallint", typeof(int));
            hasSize.Add("smallmoney", typeof(int));
            hasSize.Add("sql_variant", typeof(byte[]));
            hasSize.Add("sysname", typeof(string));
            hasSize.Add("text", typeof(string));
            hasSize.Add("time", typeof(DateTime));
            hasSize.Add("timestamp", typeof(int));
            hasSize.Add("tinyint", typeof(int));
            hasSize.Add("uniqueidentifier", typeof(Guid));
            hasSize.Add("varbinary", typeof(byte[]));
            hasSize.Add("varchar", typeof(string));
            hasSize.Add("xml", typeof(string));
            if (hasSize.ContainsKey(dataType))
                return hasSize[dataType];
            return typeof(string);
        }

        /// <summary>
        /// Returns the integer value of the Analysis Services tabular DataType member for a SQL
        /// Server type name, using String for unlisted names; callers receive an int rather than
        /// the enum.
        /// </summary>
        public static int GetDaxType(string dataType)
        {
            var hasSize = new Dictionary<string, Microsoft.AnalysisServices.Tabular.DataType>();
            hasSize.Add("bigint", Microsoft.AnalysisServices.Tabular.DataType.Int64);
            hasSize.Add("binary", Microsoft.AnalysisServices.Tabular.DataType.Variant);
            hasSize.Add("bit", Microsoft.AnalysisServices.Tabular.DataType.Boolean);
            hasSize.Add("char", Microsoft.AnalysisServices.Tabular.DataType.Int64);
            hasSize.Add("date", Microsoft.AnalysisServices.Tabular.DataType.DateTime);
            hasSize.Add("datetime", Microsoft.AnalysisServices.Tabular.DataType.DateTime);
            hasSize.Add("datetime2", Microsoft.AnalysisServices.Tabular.DataType.DateTime);
            hasSize.Add("datetimeoffset", Microsoft.AnalysisServices.Tabular.DataType.DateTime);
            hasSize.Add("decimal", Microsoft.AnalysisServices.Tabular.DataType.Decimal);
            hasSize.Add("float", Microsoft.AnalysisServices.Tabular.DataType.Double);
            hasSize.Add("geography", Microsoft.AnalysisServices.Tabular.DataType.Double);
            hasSize.Add("geometry", Microsoft.AnalysisServices.Tabular.DataType.Double);
            hasSize.Add("hierarchyid", Microsoft.AnalysisServices.Tabular.DataType.Int64);
            hasSize.Add("image", Microsoft.AnalysisServices.Tabular.DataType.Variant);
            hasSize.Add("int", Microsoft.AnalysisServices.Tabular.DataType.Int64);
            hasSize.Add("money", Microsoft.AnalysisServices.Tabular.DataType.Decimal);
            hasSize.Add("nchar", Microsoft.AnalysisServices.Tabular.DataType.String);
            hasSize.Add("ntext", Microsoft.AnalysisServices.Tabular.DataType.String);
            hasSize.Add("numeric", Microsoft.AnalysisServices.Tabular.DataType.Int64);
            hasSize.Add("nvarchar", Microsoft.AnalysisServices.Tabular.DataType.String);
            hasSize.Add("real", Microsoft.AnalysisServices.Tabular.DataType.Double);
            hasSize.Add("smalldatetime", Microsoft.AnalysisServices.Tabular.DataType.DateTime);
            hasSize.Add("smallint", Microsoft.AnalysisServices.Tabular.DataType.Int64);
            hasSize.Add("smallmoney", Microsoft.AnalysisServices.Tabular.DataType.Int64);
            hasSize.Add("sql_variant", Microsoft.AnalysisServices.Tabular.DataType.Variant);
            hasSize.Add("sysname", Microsoft.AnalysisServices.Tabular.DataType.String);
            hasSize.Add("text", Microsoft.AnalysisServices.Tabular.DataType.String);
            hasSize.Add("time", Microsoft.AnalysisServices.Tabular.DataType.DateTime);
            hasSize.Add("timestamp", Microsoft.AnalysisServices.Tabular.DataType.Int64);
            hasSize.Add("tinyint", Microsoft.AnalysisServices.Tabular.DataType.Int64);
            hasSize.Add("uniqueidentifier", Microsoft.AnalysisServices.Tabular.DataType.String);
            hasSize.Add("varbinary", Microsoft.AnalysisServices.Tabular.DataType.Variant);
            hasSize.Add("varchar", Microsoft.AnalysisServices.Tabular.DataType.String);
            hasSize.Add("xml", Microsoft.AnalysisServices.Tabular.DataType.String);
            if (hasSize.ContainsKey(dataType))
                return (int)hasSize[dataType];
            return (int)Microsoft.AnalysisServices.Tabular.DataType.String;
        }

        /// <summary>
        /// True only for bigint, binary, decimal, float, int, money, numeric, real, smallint,
        /// smallmoney and tinyint; bit, the other listed names and any unlisted name give false.
        /// </summary>
        public static bool InNumber(string dataType)
        {
            var hasSize = new Dictionary<string, bool>();
            hasSize.Add("bigint", true);
            hasSize.Add("binary", true);
            hasSize.Add("bit", false);
            hasSize.Add("char", false);
            hasSize.Add("date", false);
            hasSize.Add("datetime", false);
            hasSize.Add("datetime2", false);
            hasSize.Add("datetimeoffset", false);
            hasSize.Add("decimal", true);
            hasSize.Add("float", true);
            hasSize.Add("geography", false);
            hasSize.Add("geometry", false);
            hasSize.Add("hierarchyid", false);
            hasSize.Add("image", false);
            hasSize.Add("int", true);
            hasSize.Add("money", true);
            hasSize.Add("nchar", false);
            hasSize.Add("ntext", false);
            hasSize.Add("numeric", true);
            hasSize.Add("nvarchar", false);
            hasSize.Add("real", true);
            hasSize.Add("smalldatetime", false);
            hasSize.Add("smallint", true);
            hasSize.Add("smallmoney", true);
            hasSize.Add("sql_variant", false);
            hasSize.Add("sysname", false);
            hasSize.Add("text", false);
            hasSize.Add("time", false);
            hasSize.Add("timestamp", false);
            hasSize.Add("tinyint", true);
            hasSize.Add("uniqueidentifier", false);
            hasSize.Add("varbinary", false);
            hasSize.Add("varchar", false);
            hasSize.Add("xml", false);
            return hasSize.ContainsKey(dataType) && hasSize[dataType];
        }

        /// <summary>
        /// Maps a SQL type name to one of four labels: int, float, date or string, with string for
        /// unlisted names. Examples: datetime2 gives date, decimal gives float, smallint and time
        /// give string.
        /// </summary>
        public static string JsonType(string dataType)
        {
            var hasSize = new Dictionary<string, string>();
            hasSize.Add("bigint", "int");
            hasSize.Add("binary", "int");
            hasSize.Add("bit", "int");
            hasSize.Add("char", "string");
            hasSize.Add("date", "date");
            hasSize.Add("datetime", "date");
            hasSize.Add("datetime2", "date");
            hasSize.Add("datetimeoffset", "date");
            hasSize.Add("decimal", "float");
            hasSize.Add("float", "float");
            hasSize.Add("geography", "string");
            hasSize.Add("geometry", "string");
            hasSize.Add("hierarchyid", "string");
            hasSize.Add("image", "string");
            hasSize.Add("int", "int");
            hasSize.Add("money", "int");
            hasSize.Add("nchar", "string");
            hasSize.Add("ntext", "string");
            hasSize.Add("numeric", "int");
            hasSize.Add("nvarchar", "string");
            hasSize.Add("real", "float");
            hasSize.Add("smalldatetime", "date");
            hasSize.Add("smallint", "string");
            hasSize.Add("smallmoney", "int");
            hasSize.Add("sql_variant", "string");
            hasSize.Add("sysname", "string");
            hasSize.Add("text", "string");
            hasSize.Add("time", "string");
            hasSize.Add("timestamp", "string");
            hasSize.Add("tinyint", "string");
            hasSize.Add("uniqueidentifier", "string");
            hasSize.Add("varbinary", "string");
            hasSize.Add("varchar", "string");
            hasSize.Add("xml", "string");
            if (hasSize.ContainsKey(dataType))
                return hasSize[dataType];
            return "string";
        }

        /// <summary>
        /// Only decimal and numeric return true. GetColumnSql checks it after HasSize to decide on
        /// a precision suffix.
        /// </summary>
        public static bool HasPrecision(string dataType)
        {
            var hasSize = new Dictionary<string, bool>();
            hasSize.Add("bigint", false);
            hasSize.Add("binary", false);
            hasSize.Add("bit", false);
            hasSize.Add("char", false);
            hasSize.Add("date", false);
            hasSize.Add("datetime", false);
            hasSize.Add("datetime2", false);
            hasSize.Add("datetimeoffset", false);
            hasSize.Add("decimal", true);
            hasSize.Add("float", false);
            hasSize.Add("geography", false);
            hasSize.Add("geometry", false);
            hasSize.Add("hierarchyid", false);
            hasSize.Add("image", false);
            hasSize.Add("int", false);
            hasSize.Add("money", false);
            hasSize.Add("nchar", false);
            hasSize.Add("ntext", false);
            hasSize.Add("numeric", true);
            hasSize.Add("nvarchar", false);
            hasSize.Add("real", false);
            hasSize.Add("smalldatetime", false);
            hasSize.Add("smallint", false);
            hasSize.Add("smallmoney", false);
            hasSize.Add("sql_variant", false);
            hasSize.Add("sysname", false);
            hasSize.Add("text", false);
            hasSize.Add("time", false);
            hasSize.Add("timestamp", false);
            hasSize.Add("tinyint", false);
            hasSize.Add("uniqueidentifier", false);
            hasSize.Add("varbinary", false);
            hasSize.Add("varchar", false);
            hasSize.Add("xml", false);
            return hasSize.ContainsKey(dataType) && hasSize[dataType];
        }

        /// <summary>
        /// Marks the same two types as HasPrecision, so every precision suffix that GetColumnSql
        /// writes also carries a scale, as in "(p,s)".
        /// </summary>
        public static bool HasScale(string dataType)
        {
            var hasSize = new Dictionary<string, bool>();
            hasSize.Add("bigint", false);
            hasSize.Add("binary", false);
            hasSize.Add("bit", false);
            hasSize.Add("char", false);
            hasSize.Add("date", false);
            hasSize.Add("datetime", false);
            hasSize.Add("datetime2", false);
            hasSize.Add("datetimeoffset", false);
            hasSize.Add("decimal", true);
            hasSize.Add("float", false);
            hasSize.Add("geography", false);
            hasSize.Add("geometry", false);
            hasSize.Add("hierarchyid", false);
            hasSize.Add("image", false);
            hasSize.Add("int", false);
            hasSize.Add("money", false);
            hasSize.Add("nchar", false);
            hasSize.Add("ntext", false);
            hasSize.Add("numeric", true);
            hasSize.Add("nvarchar", false);
            hasSize.Add("real", false);
            hasSize.Add("smalldatetime", false);
            hasSize.Add("smallint", false);
            hasSize.Add("smallmoney", false);
            hasSize.Add("sql_variant", false);
            hasSize.Add("sysname", false);
            hasSize.Add("text", false);
            hasSize.Add("time", false);
            hasSize.Add("timestamp", false);
            hasSize.Add("tinyint", false);
            hasSize.Add("uniqueidentifier", false);
            hasSize.Add("varbinary", false);
            hasSize.Add("varchar", false);
            hasSize.Add("xml", false);
            return hasSize.ContainsKey(dataType) && hasSize[dataType];
        }

        /// <summary>
        /// Opens a new connection from the entity context's connection string, runs Script once and
        /// disposes the connection when the using block ends. A non-null t is attached to the
        /// command.
        /// </summary>
        public static void ExecSqlNonQuery(string Script, SqlTransaction t = null)
        {
            using (var con =
                   new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString))
            {
                con.Open();
                SqlCommand command;
                if (t == null)
                    command = new SqlCommand(Script, con);
                else
                    command = new SqlCommand(Script, con, t);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns an open reader whose connection closes when the reader is closed
        /// (CommandBehavior.CloseConnection). The caller owns the reader and must close or dispose
        /// it, for example through GetReaderContent, which closes it in finally.
        /// </summary>
        public static SqlDataReader ExecSqlQuery(string Script)
        {
            var con = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString);
            con.Open();
            var command = new SqlCommand(Script, con);
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Builds "dsc_" plus 32 letters from A–Z and a–z, giving a 36-character name that needs no
        /// bracketing as an identifier.
        /// </summary>
        public static string GetRandomTableName()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            var random = new Random();
            var r = new string(Enumerable.Repeat(chars, 32)
                .Select(s => s[random.Next(s.Length)]).ToArray());
            return "dsc_" + r;
        }

        /// <summary>
        /// Loads data source id in a fresh context, chooses its provider and runs FetchData with
        /// that same context, so the record changes FetchData makes are saved through it. For Type
        /// 4 or an unlisted type GetProvider returns null, and FetchData then throws on the null
        /// provider.
        /// </summary>
        public static async Task RefreshDataTable(long id, string SessionUsername, bool force = false, int? partitionIndex = null,
            IntervalFetchParameter mIntervalFetchParameter = null, Log.LogManager.RouteInfo routeInfo = null,
            object model = null)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var ds = db.tbl_DataSources.Find(id);
                var provider = GetProvider(db, ds, SessionUsername, force, partitionIndex, mIntervalFetchParameter,
                    routeInfo, model);
                await FetchData(provider, ds, db, routeInfo);
            }
        }

        /// <summary>
        /// Reads every row into a list of field values cast to T, one inner list per row in column
        /// order. Each value is cast with (T), so T must match every column's runtime type, and
        /// DBNull values fail unless T is object. The reader is closed in finally, even when a cast
        /// throws.
        /// </summary>
        public static List<List<T>> GetReaderContent<T>(SqlDataReader reader)
        {
            var ret = new List<List<T>>();
            try
            {
                var ret2 = new List<T>();
                while (reader.Read())
                {
                    ret2 = new List<T>();
                    for (var i = 0; i < reader.FieldCount; i++)
                        ret2.Add((T)reader[i]);
                    ret.Add(ret2);
                }
            }
            finally
            {
                reader.Close();
            }

            return ret;
        }

        /// <summary>
        /// Chooses the schema provider by ds.Type: 1 gives OlapSchema, 2 SqlServerSchema, 3
        /// MysqlSchema, 5 WebSchemaV2 and 6 JoinDatasourceSchema; 4 and any other value give null.
        /// Only types 2 and 5 receive interval-fetch parameters. A caller-supplied
        /// mIntervalFetchParameter takes precedence over the one IntervalFetchHelper builds from
        /// the source's interval settings.
        /// </summary>
        public static IGetSchema GetProvider(DashboardAppDataEntities db, tbl_DataSources ds, string SessionUsername,
            bool force, int? partitionIndex, IntervalFetchParameter mIntervalFetchParameter = null,
            Log.LogManager.RouteInfo info = null, object mModel = null)
        {
            IGetSchema provider = null;
            IntervalFetchParameter requestInfo = null;

            switch (ds.Type)
            {
                case 2:
                    var dsa = new DataSourceAddMsOlap(ds, info);

                    requestInfo = mIntervalFetchParameter ?? IntervalFetchHelper.getRequest(ds.Id, dsa.intervalFetch,
                        info);

                    provider = new SqlServerSchema(dsa, SessionUsername, force, partitionIndex, requestInfo);
                    break;
                case 3:
                    var dsa1 = new DataSourceAddMsOlap(ds, info);
                    provider = new MysqlSchema(dsa1.GetConnectionStringUID(), dsa1.Query, SessionUsername);
                    break;
                case 1://olap
                    var dsa2 = new DataSourceAddMsOlap(ds, info);
                    // Type 1 looks up the session user so the connection string can use that
                    // user's Lang.
                    var user = Security.Users.getUserByUsername(SessionUsername);
                    var userRecord = new Security.Users.EditUserModel(user);

                    provider = new OlapSchema(dsa2.GetConnectionString(userRecord.Lang),
                        dsa2.Query, SessionUsername, dsa2.Username, dsa2.Password);
                    break;

                case 5: //web

                    // A caller may pass an already decoded WebResourceDetail as mModel; otherwise
                    // Detail is decoded here. Any other object type in mModel makes the cast below
                    // throw InvalidCastException.
                    if (mModel == null)
                        mModel = WebResourceDetail.Decode(ds.Detail, info);
                    var dsa4 = (WebResourceDetail)mModel;
                    requestInfo = mIntervalFetchParameter ?? IntervalFetchHelper.getRequest(ds.Id, dsa4.intervalFetch,
                        info);
                    provider = new WebSchemaV2(dsa4, requestInfo, ds.Id, SessionUsername, info);
                    break;
                case 4:
                    provider = null;
                    break;

                case 6:
                    provider = new JoinDatasourceSchema(ds, SessionUsername, force);
                    break;
            }

            return provider;
        }

        /// <summary>
        /// Runs one refresh. For providers other than WebSchemaV2, it stores the schema XML when
        /// the provider returns columns and assigns a random table name on the first refresh,
        /// saving after each. The provider then creates and fills the table and is disposed.
        /// Finally LastRefresh, the related query caches and Sign are updated and saved, and the
        /// elapsed time (plus TimerList for SqlServerSchema) is logged.
        /// </summary>
        public static async Task FetchData(IGetSchema sqlDs, tbl_DataSources ds, DashboardAppDataEntities db,
            Log.LogManager.RouteInfo routeInfo)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            // Web providers skip this block, so for them ds.TableName is passed to
            // CreateTableAndSaveData as stored, even when empty.
            if (!(sqlDs is WebSchemaV2))
            {
                var schema = await sqlDs.GetSchema();
                // An empty schema result leaves the previously stored Schema in place.
                if (schema.Rows.Count > 0)
                {
                    var guids = new StringWriter();
                    schema.WriteXml(guids);

                    ds.Schema = guids.GetStringBuilder().ToString();
                    db.SaveChanges();
                }

                var tableName = ds.TableName;
                if (string.IsNullOrEmpty(tableName))
                {
                    tableName = GetRandomTableName();
                    ds.TableName = tableName;
                    db.SaveChanges();
                }
            }

            // Dispose and the bookkeeping below run only if CreateTableAndSaveData completes; an
            // exception skips them.
            await sqlDs.CreateTableAndSaveData(ds.TableName, routeInfo);
            sqlDs.Dispose();

            ds.LastRefresh = DateTime.Now;
            var relatedDatasource = new List<int>();

            // Caches are cleared for this data source and for each related data source, with
            // Distinct ensuring each id is cleared once.
            relatedDatasource.AddRange(
                DatasourceColumnsInterRelation.GetInstance()
                    .GetRelatedDatasourceNew((int)ds.Id)
                    .ToList()
            );
            relatedDatasource.Add((int)ds.Id);
            relatedDatasource.Distinct().ToList().ForEach(x => { QueryCache.ClearCache(x); });
            // Sign is computed after LastRefresh is set, so it covers the field values saved on
            // the next line.
            ds.Sign = Security.Integrity.Instance.CalcSign(ds);
            db.SaveChanges();
            var mList = new List<string>();
            if (sqlDs is SqlServerSchema)
            {
                mList = ((SqlServerSchema)sqlDs).TimerList;
            }

            await Log.LogManager.Instance.LogAsync(routeInfo, "Datasources", "FetchData", "TimeDebug", ds.Name,
                JsonConvert.SerializeObject(new
                {
                    name = ds.Name,
                    id = ds.Id,
                    time = timer.ElapsedMilliseconds,
                    msgs = mList
                }));
        }

        /// <summary>
        /// Drops [tableName] under the schema field, using a connection from the entity context's
        /// connection string; a null or empty name returns without touching the database. Unlike
        /// ClearDatasource there is no OBJECT_ID check, so a table that does not exist makes
        /// ExecuteNonQuery throw.
        /// </summary>
        public static void DeleteTable(string tableName)
        {
            if (string.IsNullOrEmpty(tableName)) return;
            var con = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString);
            con.Open();
            var command = con.CreateCommand();
            command.CommandText = "DROP TABLE " + schema + ".[" + tableName + "]";
            command.ExecuteNonQuery();
            con.Close();
        }
    }
}
