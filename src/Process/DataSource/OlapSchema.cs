/*
 * Runs an MDX query against an Analysis Services cube once, at construction, and keeps the
 * resulting CellSet. From that CellSet it derives a flat table layout and copies the cells into a
 * SQL Server table. Each hierarchy on axis 1 becomes a text column. Each axis 0 tuple becomes a
 * decimal column, and each axis 1 tuple becomes one data row. GetSchema must run before
 * CreateTableAndSaveData, because the table script is built from the Schema field that GetSchema
 * fills. getMdxResult runs its own query and renders the result as comma-separated text.
 */
using static BLL.Process.AnalysisHelper;
using BLL.Log;
using EDMs;
using Microsoft.AnalysisServices.AdomdClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BLL.Process.DataSource
{
    public class OlapSchema : IGetSchema, IDisposable
    {
        string ConnectionString;
        string Query;
        string Username;
        string ModelPassword;
        string ModelUsername;
        /// <summary>
        /// Filled only by the constructor, so GetSchema and CreateTableAndSaveData both read the
        /// result of the query as it ran at construction time.
        /// </summary>
        private CellSet CellSet;
        private AdomdConnection con;
        /// <summary>
        /// Set by GetSchema: one row per target column, with every attribute stored as a string.
        /// </summary>
        private DataTable Schema;
        private CancellationToken cancellationToken;

        public void setCancellationToken(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }

        public OlapSchema(string ConnectionString, string Query, string Username, string ModelUsername, string ModelPassword)
        {
            this.ConnectionString = ConnectionString;
            this.Query = DataSources.ValidateQueryGloabalVariables(Query, Username);// re-evaluate the query at the time of schema time
            this.Username = Username;
            this.ModelPassword = ModelPassword;
            this.ModelUsername = ModelUsername;


            // The query runs inside the constructor, so a failing query or a timeout surfaces as a
            // constructor exception. The finally block closes the connection in either case, and
            // GetSchema reopens it.
            con = GetImpersonateConnection(ConnectionString, ModelUsername, ModelPassword);

            try
            {
                con.Open();
                AdomdCommand cmd = con.CreateCommand();
                // Measured in seconds.
                cmd.CommandTimeout = 240;
                cmd.CommandText = this.Query;
                CellSet = cmd.ExecuteCellSet();
            }
            finally
            {
                if (con.State == ConnectionState.Open)
                    con.Close();
            }
        }

        /// <summary>
        /// Builds a new table on every call, replacing any earlier Schema. Text columns come first,
        /// then decimal columns, in the same order that CreateTableAndSaveData fills its rows.
        /// </summary>
        public async System.Threading.Tasks.Task<DataTable> GetSchema()
        {
            if (con.State != ConnectionState.Open)
                con.Open();

            Schema = new DataTable("SchemaTable");

            Schema.Columns.Add("ColumnName", typeof(string));
            Schema.Columns.Add("DataTypeName", typeof(string));
            Schema.Columns.Add("NumericPrecision", typeof(string));
            Schema.Columns.Add("NumericScale", typeof(string));
            Schema.Columns.Add("IsIdentity", typeof(string));
            Schema.Columns.Add("AllowDBNull", typeof(string));
            Schema.Columns.Add("ColumnSize", typeof(string));

            
            var tuples = CellSet.Axes[0].Set.Tuples;
            var tuplesX = CellSet.Axes[1].Set.Tuples;

            // One column per hierarchy on axis 1, in order. These line up with the member captions
            // of each axis 1 tuple, which CreateTableAndSaveData writes first in every row.
            foreach (var item in CellSet.Axes[1].Set.Hierarchies)
            {
                string ColumnName = item.Caption;
                DataRow dr = Schema.NewRow();
                dr["ColumnName"] = ColumnName;
                dr["DataTypeName"] = "nvarchar";
                dr["NumericPrecision"] = "255";
                dr["NumericScale"] = "255";
                dr["ColumnSize"] = "4000";
                dr["IsIdentity"] = "false";
                dr["AllowDBNull"] = "true";

                Schema.Rows.Add(dr);

            }

            // Each axis 0 tuple names one column by joining its member captions. For example,
            // members "North" and "Sales" give "North-Sales". Two tuples that join to the same
            // name produce duplicate rows here, and CreateTableAndSaveData then throws
            // DuplicateNameException when it adds the second column.
            for (int i = 0; i < tuples.Count; i++)
            {
                List<string> strs = new List<string>();
                foreach (Microsoft.AnalysisServices.AdomdClient.Member member in tuples[i].Members)
                {
                    strs.Add(member.Caption);
                }
                DataRow dr = Schema.NewRow();
                dr["ColumnName"] = string.Join("-", strs);
                dr["DataTypeName"] = "decimal";
                dr["NumericPrecision"] = "22";
                dr["NumericScale"] = "1";
                dr["ColumnSize"] = "17";
                dr["IsIdentity"] = "false";
                dr["AllowDBNull"] = "true";

                Schema.Rows.Add(dr);
            }


            // Closes the connection opened at the top of this method.
            if (con.State == ConnectionState.Open)
                con.Close();

            return Schema;
        }

        /// <summary>
        /// Creates the destination table from Schema, fills an in-memory table from the CellSet,
        /// clears the destination and bulk-copies the rows in. Schema must already be set by
        /// GetSchema; otherwise the script call receives null.
        /// </summary>
        public async System.Threading.Tasks.Task CreateTableAndSaveData(string TableName, LogManager.RouteInfo routeInfo)
        {
            Helper.ExecSqlNonQuery(Helper.GetCreateTableScript(Schema, TableName, false, "Arabic_CI_AS", true), null);
            DataTable dt = new DataTable();
            // Mirrors Schema's column order: "nvarchar" maps to string and every other type name
            // maps to decimal.
            for (int i = 0; i < Schema.Rows.Count; i++)
            {
                DataRow row = Schema.Rows[i];
                dt.Columns.Add(row["ColumnName"].ToString(),
                    row["DataTypeName"].ToString().Equals("nvarchar") ? typeof(string) : typeof(decimal));
            }

            var tuples = CellSet.Axes[0].Set.Tuples;
            var tuplesX = CellSet.Axes[1].Set.Tuples;
            int index = 0;

            // Each axis 1 tuple becomes one row, and index walks across its columns. For example,
            // 2 member captions and 3 axis 0 tuples fill positions 0 through 4. CellSet[j, i] is
            // the cell at axis 0 position j and axis 1 position i.
            for (int i = 0; i < tuplesX.Count; i++)
            {
                index = 0;
                var newrw = dt.NewRow();
                foreach (Microsoft.AnalysisServices.AdomdClient.Member member in tuplesX[i].Members)
                {
                    newrw[index++] = member.Caption;
                }
                for (int j = 0; j < tuples.Count; j++)
                {
                    // A null cell is stored as 0. Any other value goes through decimal.Parse with
                    // the current culture, so a non-numeric value throws.
                    newrw[index++] = decimal.Parse(CellSet[j, i].Value == null ? "0" : CellSet[j, i].Value.ToString());
                }

                dt.Rows.Add(newrw);
            }

            SqlConnection cnn_d = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString);
            cnn_d.Open();

            // Doubling "]" keeps the whole name inside one bracketed identifier, so existing rows
            // are removed before the copy.
            SqlCommand cmnd = new SqlCommand("DELETE FROM [" + (TableName ?? "").Replace("]", "]]") + "]", cnn_d);
            cmnd.ExecuteNonQuery();

            // Takes the connection string rather than cnn_d, so the bulk copy opens its own
            // connection.
            SqlBulkCopy bulkData = new SqlBulkCopy(cnn_d.ConnectionString);
            // Zero means no time limit for the copy.
            bulkData.BulkCopyTimeout = 0;
            bulkData.DestinationTableName = TableName; // your destination Table must exist in your database

            // Rebuilds the schema from the same CellSet, so every mapping name matches a column of
            // dt. Each source column maps to the destination column with the same name.
            var schema_columns = await GetSchema();

            for (int i = 0; i < schema_columns.Rows.Count; i++)
            {
                string mapping_col = schema_columns.Rows[i]["ColumnName"].ToString();
                bulkData.ColumnMappings.Add(mapping_col, mapping_col);
            }
            SqlBulkCopyColumnMapping mapping = new SqlBulkCopyColumnMapping();
            await bulkData.WriteToServerAsync(dt);
            bulkData.Close();
            cnn_d.Close();
        }

        public static AdomdConnection GetImpersonateConnection(string ConnectionString,string Username,string Password)
        {

            var items = Username.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);

            var user = "";
            var domain = "";
            if (items != null && items.Length == 1)
            {
                user = items[0];
            }
            if(items != null && items.Length == 2)
            {
                domain = items[0];
                user = items[1];
            }

            var log = new LoginToRemoteComputer();
            log.Authentication(user, domain, Password);
            return new AdomdConnection(ConnectionString);

        }

        // I used this function to get mdx result for view based on mdx query.
        public string getMdxResult(DataSourceAddMsOlap model, string username)
        {
            // Uses this instance's connection string and model credentials. Only the query comes
            // from model, and the substituted query is written back to model.Query.
            AdomdConnection con = GetImpersonateConnection(ConnectionString, ModelUsername, ModelPassword);
            try
            {
            
            con.Open();
            AdomdCommand cmd = con.CreateCommand();

            // here it is only for creating pivot
            cmd.CommandText = model.Query = DataSources.ValidateQueryGloabalVariables(model.Query,username);
            CellSet resultCell = cmd.ExecuteCellSet();
            StringBuilder sb = new StringBuilder();

            var tuplesRow = resultCell.Axes[0].Set.Tuples;
            var tuplesCol = resultCell.Axes[1].Set.Tuples;
            // The header takes one caption per member of the first axis 1 tuple. An "(All)" level
            // is replaced by its hierarchy caption. An empty axis 1 throws at index 0.
            foreach (Microsoft.AnalysisServices.AdomdClient.Member member in tuplesCol[0].Members)
            {

                sb.Append(("(All)".Equals(member.ParentLevel.Caption) ? member.ParentLevel.ParentHierarchy.Caption : member.ParentLevel.Caption) + ",");
            }
            for (int i = 0; i < tuplesRow.Count; i++)
            {
                foreach (Microsoft.AnalysisServices.AdomdClient.Member member in tuplesRow[i].Members)
                {
                    sb.Append(member.Caption + "-");
                }
                // The members of one column tuple form one field, joined by "-". The trailing
                // dash is replaced by the comma between fields.
                sb.Remove(sb.Length - 1, 1);
                sb.Append(",");
            }
            // Drops the comma after the last header field before ending the line.
            sb.Remove(sb.Length - 1, 1);
            sb.AppendLine();
            // Each line holds the axis 1 member captions, then the cells in axis 0 order. Null
            // cells become empty fields. For example, members "North" and "Retail" with cells 5
            // and null give "North,Retail,5,".
            for (int i = 0; i < tuplesCol.Count; i++)
            {
                foreach (Microsoft.AnalysisServices.AdomdClient.Member member in tuplesCol[i].Members)
                {
                    sb.Append(member.Caption + ",");
                }
                sb.Remove(sb.Length - 1, 1);
                sb.Append(",");
                for (int j = 0; j < tuplesRow.Count; j++)
                {
                    sb.Append((resultCell[j, i].Value)?.ToString() + ",");
                }
                sb.Remove(sb.Length - 1, 1);
                sb.AppendLine();
            }

            var cubes = con.Cubes; //schema
            return sb.ToString();
            }
            finally
            {
                // Releases this local connection whether or not the query succeeded; the instance
                // field con is untouched.
                con.Dispose();
            }
        }


        public void Dispose()
        {
          
        }
    }
}
