/*
 * Copies table rows between two SQL Server connections and removes or re-creates related objects
 * on the destination. syncTable reads both copies of a table into DataTables through getChecksum
 * and uses RowComparer to find rows present on one side only. It then deletes destination-only
 * rows, matched by the columns getPrimaryKeys returns, and inserts source-only rows whose
 * parameter types come from the destination schema through SqlHelper.GetDbType. Foreign key
 * helpers read constraints from INFORMATION_SCHEMA and drop or add them, either through a
 * connection and transaction or through an Entity Framework context. Callers pass in the
 * transactions, and nothing here commits or rolls them back.
 */
using EDMs;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Data.Entity;
using System.Data;
using System.IO;

namespace BLL.Process.DataCompare
{
    public class ComparerUtils
    {
        /// <summary>
        /// Outcome of one syncTable call: the table name, the destination rows deleted, the source
        /// rows inserted, and the elapsed milliseconds.
        /// </summary>
        public class ResultInfo {
            public long time { get; set; }
            public System.Collections.Generic.List<System.Data.DataRow> delete { get; internal set; }
            public System.Collections.Generic.List<System.Data.DataRow> insert { get; internal set; }
            public string table { get; internal set; }
        }

        /// <summary>
        /// Removes the listed charts, datasources, roles and users from the destination, in that
        /// order, inside the caller's transaction; a null model does nothing.
        /// </summary>
        public static void deleteObject(SqlConnection dConn, SqlTransaction dTrans, CompareModel model) {
            if (model == null)
                return;
            deleteCharts(model.charts, dConn, dTrans);
            deleteDatasources(model.datasources, dConn, dTrans);
            deleteRoles(model.roles, dConn, dTrans);
            deleteUsers(model.users, dConn, dTrans);
        }

        static void deleteCharts(List<CompareModel.Item> charts, SqlConnection dConn, SqlTransaction dTrans) {
            // An empty list must return here, because it would produce "in ()", which SQL Server
            // rejects.
            if (charts == null || charts.Count == 0)
                return;
            SqlCommand cmd = dConn.CreateCommand();
            cmd.Transaction = dTrans;
            // The int ids are joined into the IN list, so ids 3 and 7 give "where id in (3, 7)".
            cmd.CommandText = string.Format("delete from dbo.tbl_charts where id in ({0})", string.Join(", ", charts.Select(m => m.id)));
            cmd.ExecuteNonQuery();
        }

        static void deleteDatasources(List<CompareModel.Item> datasources, SqlConnection dConn, SqlTransaction dTrans) {
            if (datasources == null || datasources.Count == 0)
                return;
            SqlCommand cmd = dConn.CreateCommand();
            cmd.Transaction = dTrans;
            cmd.CommandText = string.Format("delete from dbo.tbl_datasources where id in ({0})",
                string.Join(", ", datasources.Select(m => m.id)));
            cmd.ExecuteNonQuery();
        }

        static void deleteRoles(List<int> roles, SqlConnection dConn, SqlTransaction dTrans) {
            if (roles == null || roles.Count == 0)
                return;
            SqlCommand cmd = dConn.CreateCommand();
            cmd.Transaction = dTrans;
            cmd.CommandText = string.Format("delete from dbo.security_Roles where id in ({0})",
                string.Join(", ", roles));
            cmd.ExecuteNonQuery();
        }

        static void deleteUsers(List<int> users, SqlConnection dConn, SqlTransaction dTrans) {
            if (users == null || users.Count == 0)
                return;
            SqlCommand cmd = dConn.CreateCommand();
            cmd.Transaction = dTrans;
            cmd.CommandText = string.Format("delete from dbo.security_users where id in ({0})", 
                string.Join(", ", users));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The source and destination tables must have the same columns in the same order, because
        /// rows are compared by position and source rows are inserted under destination column
        /// names. A row changed in any column shows up on both sides, so its old version is deleted
        /// and its new version inserted. For example, with id 5 named "a" in the destination and
        /// "b" in the source, the destination row is deleted and the source row inserted.
        /// </summary>
        public static ResultInfo syncTable(string schema, string table, SqlConnection sConn, SqlConnection dConn, SqlTransaction sTrans = null, SqlTransaction dTrans = null)
        {
            var hasIden = table.ToLower() == "tbl_forms";

            var sTime = System.Diagnostics.Stopwatch.StartNew();
            // Both tables are read in full into memory, together with their column schema tables.
            var source = getChecksum(sConn, schema, table, sTrans, out var srcSchema);
            var destination = getChecksum(dConn, schema, table, dTrans, out var dstSchema);

            var names = source.AsEnumerable();

            var dataNames = destination.AsEnumerable();

            // Except also drops duplicates, so two identical source rows produce a single insert.
            var forAdd = names.Except(dataNames, new RowComparer()).ToList();
            var forDel = dataNames.Except(names, new RowComparer()).ToList();

            var ids = getPrimaryKeys(table, schema, dConn, dTrans);
            // Deleting first frees the keys of changed rows, so their new versions can be inserted
            // without a primary key conflict.
            delete(forDel, table, schema, ids, destination.Columns, dConn, dTrans);
            insert(forAdd, table, schema, ids, destination.Columns, dConn, dTrans, dstSchema);
            var msg = string.Format("Table {0} : Delete = {1}, Insert = {2}", table, forDel.Count, forAdd.Count);
            sTime.Stop();
            return new ResultInfo() { table = table, delete = forDel, insert = forAdd, time = sTime.ElapsedMilliseconds };
        }

        /// <summary>
        /// Brackets the name and doubles any closing bracket, so "a]b" becomes "[a]]b]" and null
        /// becomes "[]".
        /// </summary>
        private static string quoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Rows are grouped by constraint name, so a two-column key yields one ALTER listing both
        /// columns in list order. The referenced schema and table and the ON DELETE/ON UPDATE rules
        /// come from the group's first row. An empty name omits the CONSTRAINT clause, so the
        /// server picks a name. All statements are sent as one batch separated by "; ".
        /// </summary>
        public static void createForeigKeys(string table, string schema, List<ForignKeyModel> foreignKeys, SqlConnection dConn, SqlTransaction dTrans)
        {

            if (foreignKeys.Count == 0)
                return;
            var cmd = dConn.CreateCommand();
            cmd.Transaction = dTrans;
            var query = foreignKeys.GroupBy(m => m.ConstraintName).Select(g => $@"ALTER TABLE {quoteName(schema)}.{quoteName(table)} 
                                ADD {(string.IsNullOrEmpty(g.Key) ? "" : "CONSTRAINT " + quoteName(g.Key) + " ")}FOREIGN KEY({string.Join(", ", g.Select(m => quoteName(m.Column)))}) REFERENCES{quoteName(g.First().RefTableSchema)}.{quoteName(g.First().RefTable)} ({string.Join(", ", g.Select(m => quoteName(m.RefColumn)))}){(string.IsNullOrEmpty(g.First().DeleteCascade) ? "" : " ON DELETE " + g.First().DeleteCascade)}{(string.IsNullOrEmpty(g.First().UpdateCascade) ? "" : " ON UPDATE " + g.First().UpdateCascade)}");
            cmd.CommandText = string.Join("; ", query);
           
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Emits one single-column ALTER per entry on its SrcTable, with no constraint name and no
        /// cascade rules, as a single batch through the context.
        /// </summary>
        public static void createForeigKeys(string table, string schema, List<ForignKeyModel> foreignKeys, DashboardAppDataEntities db)
        {
            if (foreignKeys.Count == 0)
                return;
            var query = foreignKeys.Select(m => $"ALTER TABLE {quoteName(schema)}.{quoteName(m.SrcTable)} ADD FOREIGN KEY({quoteName(m.Column)}) REFERENCES{quoteName(m.RefTableSchema)}.{quoteName(m.RefTable)} ({quoteName(m.RefColumn)})");
            string full = string.Join("; ", query);
            db.Database.ExecuteSqlCommand(full);
        }

        /// <summary>
        /// Emits one DROP CONSTRAINT per entry against the given table, all sent in one batch.
        /// </summary>
        public static void deleteForeigKeys(string table, string schema, List<ForignKeyModel> foreignKeys, SqlConnection dConn, SqlTransaction dTrans)
        {
            if (foreignKeys.Count == 0)
                return;
            var cmd = dConn.CreateCommand();
            cmd.Transaction = dTrans;
            var query = foreignKeys.Select(m => $"ALTER TABLE {quoteName(schema)}.{quoteName(table)} DROP CONSTRAINT {quoteName(m.ConstraintName)}");
            cmd.CommandText = string.Join("; ", query);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Like the overload above, but each DROP targets the entry's own SrcTable.
        /// </summary>
        public static void deleteForeigKeys(string table, string schema, List<ForignKeyModel> foreignKeys, DashboardAppDataEntities db)
        {
            if (foreignKeys.Count == 0)
                return;
            var query = foreignKeys.Select(m => $"ALTER TABLE {quoteName(schema)}.{quoteName(m.SrcTable)} DROP CONSTRAINT {quoteName(m.ConstraintName)}");
            db.Database.ExecuteSqlCommand(string.Join("; ", query));
        }

        public static void insert(List<System.Data.DataRow> forAdd, string table, string schema, List<string> ids, DataColumnCollection columns, SqlConnection dConn, SqlTransaction dTrans, System.Data.DataTable destSchema)
        {
            var hasIden = hasIdentity(table, dConn, dTrans);

            var cList = columns.Cast<DataColumn>();
            // Identity columns reject explicit values unless IDENTITY_INSERT is on, and the rows
            // carry their source ids.
            if (hasIden)
                new SqlCommand($"SET IDENTITY_INSERT {quoteName(schema)}.{quoteName(table)} ON", dConn, dTrans).ExecuteNonQuery();
            var is_form = table.ToString() == "tbl_forms";
            forAdd.ForEach(m =>
            {
                var cmd = new SqlCommand();
                cmd.Transaction = dTrans;
                cmd.Connection = dConn;
                var p = -1;
                foreach (var item in m.ItemArray)
                {
                    p++;
                    // destSchema has one row per column in ordinal order, so row p describes the
                    // column that value p is inserted into.
                    var dbType = SqlHelper.GetDbType(BLL.Process.DataSource.Helper.GetNetType(destSchema.Rows[p]["DataTypeName"].ToString()));
                    var param = new SqlParameter("@p" + p, dbType);
                    param.Value = item;
                    cmd.Parameters.Add(param);
                }
                var names = string.Join(", ", cList.Select(c => quoteName(c.ColumnName)));
                // Placeholder names follow column positions, matching the @p names added from
                // ItemArray; three columns give "@p0, @p1, @p2".
                var values = string.Join(", ", cList.Select((col, pi) => "@p" + pi));
                var query = $"insert into{quoteName(schema)}.{quoteName(table)} ({names}) values ({values})";
                cmd.CommandText = query;

                cmd.ExecuteNonQuery();

            });
            if (hasIden)
                new SqlCommand($"SET IDENTITY_INSERT {quoteName(schema)}.{quoteName(table)} OFF", dConn, dTrans).ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes the rows by primary key columns, or by every column when the table has no
        /// primary key, in batches of several DELETE statements per command.
        /// </summary>
        public static void delete(List<System.Data.DataRow> forUpdateOrAdd, string table, string schama, List<string> ids, DataColumnCollection columnNames, SqlConnection dConn, SqlTransaction dTrans)
        {
            var cmd = dConn.CreateCommand();
            cmd.Transaction = dTrans;
            cmd.CommandText = $"select top 1 version from dbo.tbl_version";
            // These are the column ordinals used to match rows: primary key columns when there are
            // any, otherwise every column.
            var idsIndex = (ids.Count > 0 ? ids.Select(m => columnNames.IndexOf(m)) : columnNames.Cast<DataColumn>().Select(c => c.Ordinal)).ToList();
            var rowCount = forUpdateOrAdd.Count;
            // The batch size keeps each command near 2000 parameters, under SQL Server's 2100
            // limit. One key column gives min(1000, 2000) = 1000 rows; three give 2000 / 3 = 666;
            // it never drops below 1.
            var step = (double)Math.Min(1000, Math.Max(1, 2000 / Math.Max(1, idsIndex.Count)));
            // For example, 2500 rows in batches of 1000 give 3 loops, and no rows give none.
            var totalLoop = Math.Ceiling(rowCount * 1.0f / step);
            for (int i = 0; i < totalLoop; i++)
            {
                // The last batch takes the remainder: 2500 - 2 * 1000 = 500 rows.
                var curentCapacity = (forUpdateOrAdd.Count - (i * step)) > step ? step : (forUpdateOrAdd.Count - (i * step));
                var deleteCmd = new SqlCommand("", dConn, dTrans);
                // The counter runs across every row in the batch, so names stay unique as @d0, @d1
                // and so on within one command.
                var pIndex = 0;
                // The ToList calls run the projection, adding its parameters to deleteCmd before
                // the command executes.
                var deleteQueries = forUpdateOrAdd.Skip((int)(i * step)).Take((int)curentCapacity).ToList().Select(m =>
                {
                    var whousis = idsIndex.Select(index =>
                    {
                        // A null column is matched with "is null", because "= null" never matches.
                        if (m[index] == null || m[index] is DBNull)
                            return $"{ quoteName(columnNames[index].ColumnName) } is null";
                        var pName = "@d" + pIndex++;
                        deleteCmd.Parameters.AddWithValue(pName, m[index] ?? DBNull.Value);
                        return $"{ quoteName(columnNames[index].ColumnName) } = { pName }";
                    }).ToList();
                    var idColumn = string.Join(" and ", whousis);
                    return $"delete from { quoteName(schama)}.{ quoteName(table)} where { idColumn}";
                }).ToList();
                // A batch becomes one command of many DELETE statements, each matching one row by
                // its key values.
                deleteCmd.CommandText = string.Join("; ", deleteQueries);
                deleteCmd.ExecuteNonQuery();

            }

        }

        /// <summary>
        /// Counts identity columns on any object with this name, whatever its schema, and returns
        /// true when the count is above zero.
        /// </summary>
        public static bool hasIdentity(string table, SqlConnection sConn, SqlTransaction sTrans) {
            SqlCommand sCmd = sConn.CreateCommand();
            sCmd.Transaction = sTrans;
            sCmd.CommandText = @"SELECT count(*)
                                                    FROM sys.identity_columns
                                                    WHERE OBJECT_NAME(object_id) = @table";
            sCmd.Parameters.AddWithValue("@table", (object)table ?? DBNull.Value);
            var hasIden = (int)sCmd.ExecuteScalar() > 0;
            return hasIden;
        }

        /// <summary>
        /// Reads the version column of the first row returned; an empty table makes ExecuteScalar
        /// return null, and the cast then throws.
        /// </summary>
        public static int getVersion(SqlConnection sConn, SqlTransaction sTrans)
        {
            SqlCommand sCmd = sConn.CreateCommand();
            sCmd.Transaction = sTrans;
            sCmd.CommandText = $"select top 1 version from dbo.tbl_version";
            var version = (int)sCmd.ExecuteScalar();
            return version;
        }

        /// <summary>
        /// Lists each key column pairing, from constraints where the table is on either the
        /// referencing or the referenced side, matching by table name only. The join on
        /// ORDINAL_POSITION pairs each key column with its referenced column. The column aliases
        /// match ForignKeyModel property names so that SqlQuery can fill them.
        /// </summary>
        public static List<ForignKeyModel> getForiegnKey(string table, DashboardAppDataEntities db)
        {
            string query = @"SELECT  
                                     KCU1.CONSTRAINT_NAME AS [ConstraintName] 
                                    ,KCU1.COLUMN_NAME AS [Column] 
                                    ,KCU2.TABLE_SCHEMA AS [RefTableSchema]
                                    ,KCU1.TABLE_NAME AS [SrcTable]
                                    ,KCU2.TABLE_NAME AS [RefTable]
                                    ,KCU2.COLUMN_NAME AS [RefColumn] ,
	                                Rc.DELETE_RULE [DeleteCascade],
	                                Rc.UPDATE_RULE [UpdateCascade]
                                FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS AS RC 

                                INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS KCU1 
                                    ON KCU1.CONSTRAINT_CATALOG = RC.CONSTRAINT_CATALOG  
                                    AND KCU1.CONSTRAINT_SCHEMA = RC.CONSTRAINT_SCHEMA 
                                    AND KCU1.CONSTRAINT_NAME = RC.CONSTRAINT_NAME 

                                INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS KCU2 
                                    ON KCU2.CONSTRAINT_CATALOG = RC.UNIQUE_CONSTRAINT_CATALOG  
                                    AND KCU2.CONSTRAINT_SCHEMA = RC.UNIQUE_CONSTRAINT_SCHEMA 
                                    AND KCU2.CONSTRAINT_NAME = RC.UNIQUE_CONSTRAINT_NAME 
                                    AND KCU2.ORDINAL_POSITION = KCU1.ORDINAL_POSITION 
                                where KCU1.TABLE_NAME = @table or KCU2.TABLE_NAME = @table;";
            return db.Database.SqlQuery<ForignKeyModel>(query, new SqlParameter("@table", (object)table ?? DBNull.Value)).ToList();
        }

        /// <summary>
        /// Returns only constraints where the table is the referencing side, leaving SrcTable
        /// unset. Fields are read by position, so the order of the SELECT list must stay as it is.
        /// ToString turns database nulls into empty strings.
        /// </summary>
        public static List<ForignKeyModel> getForiegnKey(string table, SqlConnection sConn, SqlTransaction sTrans)
        {
            SqlCommand sCmd = sConn.CreateCommand();
            sCmd.Transaction = sTrans;
            sCmd.CommandText = @"SELECT  
                                     KCU1.CONSTRAINT_NAME AS FK_CONSTRAINT_NAME 
                                    --,KCU1.TABLE_NAME AS FK_TABLE_NAME 
                                    ,KCU1.COLUMN_NAME AS FK_COLUMN_NAME 
                                    --,KCU2.CONSTRAINT_NAME AS REFERENCED_CONSTRAINT_NAME 
                                    ,KCU2.TABLE_SCHEMA AS REFERENCED_TABLE_Schema 
                                    ,KCU2.TABLE_NAME AS REFERENCED_TABLE_NAME 
                                    ,KCU2.COLUMN_NAME AS REFERENCED_COLUMN_NAME ,
	                                Rc.DELETE_RULE,
	                                Rc.UPDATE_RULE
                                FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS AS RC 

                                INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS KCU1 
                                    ON KCU1.CONSTRAINT_CATALOG = RC.CONSTRAINT_CATALOG  
                                    AND KCU1.CONSTRAINT_SCHEMA = RC.CONSTRAINT_SCHEMA 
                                    AND KCU1.CONSTRAINT_NAME = RC.CONSTRAINT_NAME 

                                INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS KCU2 
                                    ON KCU2.CONSTRAINT_CATALOG = RC.UNIQUE_CONSTRAINT_CATALOG  
                                    AND KCU2.CONSTRAINT_SCHEMA = RC.UNIQUE_CONSTRAINT_SCHEMA 
                                    AND KCU2.CONSTRAINT_NAME = RC.UNIQUE_CONSTRAINT_NAME 
                                    AND KCU2.ORDINAL_POSITION = KCU1.ORDINAL_POSITION 
                                where KCU1.TABLE_NAME = @table ";
            sCmd.Parameters.AddWithValue("@table", (object)table ?? DBNull.Value);

            SqlDataReader rd = sCmd.ExecuteReader();
            List<ForignKeyModel> keys = new List<ForignKeyModel>();
            while (rd.Read())
            {
                keys.Add(new ForignKeyModel()
                {
                    ConstraintName = rd[0].ToString(),
                    Column = rd[1].ToString(),
                    RefTableSchema = rd[2].ToString(),
                    RefTable = rd[3].ToString(),
                    RefColumn = rd[4].ToString(),
                    DeleteCascade = rd[5].ToString(),
                    UpdateCascade = rd[6].ToString()
                });
            }
            rd.Close();
            return keys;
        }

        /// <summary>
        /// Returns the primary key column names of schema.table. An empty list means no primary
        /// key, and delete then matches on every column.
        /// </summary>
        public static List<string> getPrimaryKeys(string table, string schema, SqlConnection sConn, SqlTransaction sTrans)
        {
            SqlCommand sCmd = sConn.CreateCommand();
            sCmd.Transaction = sTrans;
            sCmd.CommandText = @"SELECT COLUMN_NAME
                FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE
                WHERE OBJECTPROPERTY(OBJECT_ID(CONSTRAINT_SCHEMA + '.' + QUOTENAME(CONSTRAINT_NAME)), 'IsPrimaryKey') = 1
                AND TABLE_NAME = @table AND TABLE_SCHEMA = @schema
                ";
            sCmd.Parameters.AddWithValue("@table", (object)table ?? DBNull.Value);
            sCmd.Parameters.AddWithValue("@schema", (object)schema ?? DBNull.Value);

            SqlDataReader rd = sCmd.ExecuteReader();
            var result = new List<string>();
            while (rd.Read())
            {
                result.Add(rd[0].ToString());
            }
            rd.Close();
            return result;
        }

        /// <summary>
        /// Runs without a schema, so the table name resolves through the connection's default
        /// schema.
        /// </summary>
        public static DataTable getChecksum(SqlConnection sConn, string table, SqlTransaction sTrans, out DataTable schema)
        {
            return getChecksum(sConn, null, table, sTrans, out schema);
        }

        /// <summary>
        /// As above, with the table qualified by schema when one is given.
        /// </summary>
        private static DataTable getChecksum(SqlConnection sConn, string schema, string table, SqlTransaction sTrans, out DataTable columnsSchema)
        {
            SqlCommand sCmd = sConn.CreateCommand();
            // Reads every row and column; column order follows the table definition, which
            // syncTable and insert depend on.
            sCmd.CommandText = "select  * from " + (schema == null ? "" : quoteName(schema) + ".") + quoteName(table);
            sCmd.Transaction = sTrans;
            var rd = sCmd.ExecuteReader();
            // Load reads the reader to its end, so the schema table has to be taken before it.
            columnsSchema = rd.GetSchemaTable();
            var dataTable = new DataTable();
            dataTable.Load(rd);
            rd.Close();
            return dataTable;
        }
    }

    /// <summary>
    /// One row per key column; the property names match the column aliases of the Entity Framework
    /// query.
    /// </summary>
    public class ForignKeyModel
    {
        public string Column { get; set; }
        public string ConstraintName { get; set; }
        public string DeleteCascade { get; set; }
        public string UpdateCascade { get; set; }
        public string RefTable { get; set; }
        public string SrcTable { get; set; }
        public string RefColumn { get; set; }
        public string RefTableSchema { get; set; }
    }


    /// <summary>
    /// Connection details and the ids of charts, datasources, users and roles that deleteObject
    /// removes.
    /// </summary>
    public class CompareModel
    {
        public string host { get; set; }
        public string database { get; set; }
        public string user { get; set; }
        public string pass { get; set; }

        public List<Item> charts { get; set; }
        public List<Item> datasources { get; set; }
        public List<int> users { get; set; }
        public List<int> roles { get; set; }

        public class Item
        {
            public int id { get; set; }
            public string name { get; set; }
        }
    }

    /// <summary>
    /// Compares rows by the text of all their columns, each value prefixed with ";" and a null
    /// written as ":", with binary and time values written in full. Equals
    /// compares MD5 digests of that text. GetHashCode hashes the same text, so equal rows always
    /// share a hash code, as Except requires.
    /// </summary>
    class RowComparer : IEqualityComparer<DataRow>
    {
        /// <summary>
        /// Ordinal comparison, so the digests must match exactly, including case.
        /// </summary>
        private readonly StringComparer comparer;

        public RowComparer()
        {
            comparer = StringComparer.Ordinal;
        }

        /// <summary>
        /// Both rows are rebuilt as text and hashed on every call.
        /// </summary>
        public bool Equals(DataRow x, DataRow y)
        {
            var xhash = getHash(x);
            var yhash = getHash(y);
            return comparer.Equals(xhash, yhash);
        }

        public int GetHashCode(DataRow row)
        {
            var item = "";
            for (int i = 0; i < row.Table.Columns.Count; i++)
            {
                // For example, a row (1, null, "x") gives ";1:;x".
                item += valueText(row[i]);
            };
            // The constant offset does not change which rows collide, so equal text still gives
            // equal hash codes.
            return unchecked(17 * 23) + comparer.GetHashCode(item);
        }

        private static string valueText(object value)
        {
            // A null gives ":" while an empty string gives ";", so the two never compare equal.
            if (value == null || value is DBNull)
                return ":";
            if (value is byte[] bytes)
                return ";" + Convert.ToBase64String(bytes);
            // The round-trip format keeps the full ticks, so times that differ by a fraction of a
            // second compare unequal.
            if (value is DateTime date)
                return ";" + date.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            if (value is DateTimeOffset offset)
                return ";" + offset.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            // Values that print the same text match even across column types, so int 5 and bigint
            // 5 both give ";5".
            return ";" + value.ToString();
        }

        private string getHash(DataRow row)
        {
            var item = "";
            for (int i = 0; i < row.Table.Columns.Count; i++)
            {
                item += valueText(row[i]);
            };
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // The MD5 digest is Base64 encoded, so that Equals can compare it as a string.
                var hh = Convert.ToBase64String(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(item)));
                return hh;
            }
        }
    }


    /// <summary>
    /// Maps .NET types to SqlDbType values for parameters; insert uses it to type each column
    /// value.
    /// </summary>
    public class SqlHelper
    {
        /// <summary>
        /// Filled once by the static constructor and only read afterwards.
        /// </summary>
        private static Dictionary<Type, SqlDbType> typeMap;

        // Create and populate the dictionary object.
        static SqlHelper()
        {
            typeMap = new Dictionary<Type, SqlDbType>();

            typeMap[typeof(string)] = SqlDbType.NVarChar;
            typeMap[typeof(char[])] = SqlDbType.NVarChar;
            typeMap[typeof(byte)] = SqlDbType.TinyInt;
            typeMap[typeof(short)] = SqlDbType.SmallInt;
            typeMap[typeof(int)] = SqlDbType.Int;
            typeMap[typeof(long)] = SqlDbType.BigInt;
            typeMap[typeof(byte[])] = SqlDbType.Image;
            typeMap[typeof(bool)] = SqlDbType.Bit;
            typeMap[typeof(DateTime)] = SqlDbType.DateTime2;
            typeMap[typeof(DateTimeOffset)] = SqlDbType.DateTimeOffset;
            typeMap[typeof(decimal)] = SqlDbType.Decimal;
            typeMap[typeof(float)] = SqlDbType.Real;
            typeMap[typeof(double)] = SqlDbType.Float;
            typeMap[typeof(TimeSpan)] = SqlDbType.Time;
            // Maps DBNull to a binary type, so a column whose .NET type is DBNull still gets a
            // parameter type.
            typeMap[typeof(DBNull)] = SqlDbType.VarBinary;
            typeMap[typeof(Guid)] = SqlDbType.UniqueIdentifier;
        }

        /// <summary>
        /// For example, int? unwraps to int and returns Int; a type with no entry, such as ushort,
        /// throws ArgumentException.
        /// </summary>
        public static SqlDbType GetDbType(Type giveType)
        {
            // Allow nullable types to be handled.
            giveType = Nullable.GetUnderlyingType(giveType) ?? giveType;

            if (typeMap.ContainsKey(giveType))
            {
                return typeMap[giveType];
            }
            throw new ArgumentException(giveType.FullName + " is not a supported .NET class");
        }

        //Generic version 
        public static SqlDbType GetDbType<T>()
        {
            // Same lookup, with the type given as a type argument.
            return GetDbType(typeof(T));
        }
    }
}
