/*
 * Reads a MySQL query's column schema and copies the query's rows into a table of the same shape
 * on the application's SQL Server database. The query is resolved against the user's global
 * variables once, in the constructor, and both steps reuse it. GetSchema stores the schema table
 * in a field, and CreateTableAndSaveData builds the destination table from that field, so
 * GetSchema must finish on the same instance first.
 */
using EDMs;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace BLL.Process.DataSource
{
    public class MysqlSchema : IGetSchema, IDisposable
    {
        private string ConnectionString;
        /// <summary>
        /// Set by GetSchema and read by CreateTableAndSaveData. It stays null until GetSchema has
        /// completed.
        /// </summary>
        private DataTable Schema;
        private string Query;
        private string Username;
        private CancellationToken cancellationToken;

        public void setCancellationToken(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }

        public MysqlSchema(string ConnectionString, string Query, string Username)
        {
            this.ConnectionString = ConnectionString;
            this.Query = DataSources.ValidateQueryGloabalVariables(Query, Username);
            this.Username = Username;
        }

        public async Task<DataTable> GetSchema()
        {
            var con = new MySqlConnection(this.ConnectionString);
            var cmd = con.CreateCommand();
            cmd.CommandText = this.Query;
            // A timeout of zero means no command timeout, so long-running queries are not cut off.
            cmd.CommandTimeout = 0;
            try
            {
                con.Open();
                // SchemaOnly returns column metadata without rows, so no result data is
                // transferred here.
                var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SchemaOnly);
                Schema = reader.GetSchemaTable();
                // AddMissedColumns adjusts the stored schema before it is returned, so the later
                // create-table script works from the same adjusted table.
                Helper.AddMissedColumns(Schema);
                reader.Close();

                return Schema;
            }
            finally
            {
                // The check runs whether reading succeeded or threw, and it closes the connection
                // only if Open got it into the Open state.
                if (con.State == ConnectionState.Open)
                    con.Close();
            }
        }

        public async Task CreateTableAndSaveData(string TableName, BLL.Log.LogManager.RouteInfo routeInfo)
        {
            // The destination table is created from the schema captured by GetSchema before any
            // rows are read. Its collation is fixed to Arabic_CI_AS.
            Helper.ExecSqlNonQuery(Helper.GetCreateTableScript(Schema, TableName, false, Collation: "Arabic_CI_AS"));
            var dataTable = new DataTable();
            // The option is appended to the stored string so that zero date values in MySQL
            // columns can be read instead of failing.
            var source = new MySqlConnection(this.ConnectionString + ";Allow Zero Datetime=true;");
            source.Open();
            var cmd = source.CreateCommand();
            cmd.CommandTimeout = 0;
            cmd.CommandText = Query;
            var reader = cmd.ExecuteReader();
            // All rows are loaded into memory before the SQL Server side is opened, so memory use
            // grows with the size of the result.
            dataTable.Load(reader);
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            // The destination uses the connection string of the entity context's database.
            var destination = new SqlConnection(db.Database.Connection.ConnectionString);
            destination.Open();
            // The table is emptied and then refilled in one transaction, so if the copy fails
            // the previous rows remain. Doubling "]" keeps the name inside the brackets.
            var transaction = destination.BeginTransaction();
            try
            {
                var myCommand = new SqlCommand("DELETE FROM [" + TableName.Replace("]", "]]") + "]", destination, transaction);
                myCommand.ExecuteNonQuery();
                // SqlBulkCopy uses the open destination and its transaction, so the delete and
                // the insert commit together.
                var bulkData = new SqlBulkCopy(destination, SqlBulkCopyOptions.Default, transaction);
                bulkData.DestinationTableName = TableName;
                await bulkData.WriteToServerAsync(dataTable);
                bulkData.Close();
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                // After the rollback the destination is closed, and the original exception is
                // rethrown to the caller.
                destination.Close();
                throw;
            }
            destination.Close();
            source.Close();
        }


        public void Dispose()
        {

        }
    }
}
