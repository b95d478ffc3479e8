/*
 * Adds a nullable Sign column of up to 64 bytes to seven tables and provides updateSign, which
 * fills that column row by row. updateSign runs a caller-supplied query whose first column is the
 * row Id and joins the text of the remaining columns into one string. It signs that string through
 * Integrity.Instance.CalcSign and writes the result back as a binary parameter.
 */
using System.Data.SqlClient;
using BLL.Security;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_98 : UpgradeUnit
        {
            public version_98()
            {
                Version = 98;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@" ALTER TABLE [dbo].[security_Users] ADD [Sign] varbinary(64) NULL;
                             --ALTER TABLE [dbo].[security_Users] ADD [Type] int not NULL default 0;
                             ALTER TABLE [dbo].[security_Roles] ADD [Sign] varbinary(64) NULL;
                             ALTER TABLE [dbo].[tbl_Charts] ADD [Sign] varbinary(64) NULL;
                             ALTER TABLE [dbo].[tbl_DataSources] ADD [Sign] varbinary(64) NULL;
                             ALTER TABLE [dbo].[tbl_Forms] ADD [Sign] varbinary(64) NULL;
                             ALTER TABLE [dbo].[tbl_Menus] ADD [Sign] varbinary(64) NULL;
                             ALTER TABLE [dbo].[tbl_MenuCategories] ADD [Sign] varbinary(64) NULL;
", conn, t).ExecuteNonQuery();

            }

            /// <summary>
            /// The order of columns in sql fixes the signed text, so changing that order changes
            /// every sign; table is pasted into the UPDATE exactly as given.
            /// </summary>
            public static void updateSign(SqlConnection conn, SqlTransaction t, string table, string sql)
            {
                var reader = new SqlCommand(sql, conn, t).ExecuteReader();
                while (reader != null && reader.Read())
                {
                    string sql2 = "";
                    int id = System.Convert.ToInt32(reader[0]);
                    string str = "";
                    for (int i = 1; i < reader.FieldCount; i++)
                    {
                        // DBNull renders as an empty string, so a row (5, 'Admin', NULL, 0) gives
                        // Id 5 and the text 'Admin0'.
                        str += reader[i].ToString();
                    }
                    sql2 = $"Update {table} Set Sign = @p Where Id = {id}";
                    var sign = BLL.Security.Integrity.Instance.CalcSign(str);
                    var prm = new SqlParameter("@p", System.Data.SqlDbType.Binary) { Value = sign };

                    // A null sign is stored as SQL NULL instead of a binary value.
                    if (sign == null)
                        prm = new SqlParameter("@p", System.Data.SqlDbType.Binary) { Value = System.DBNull.Value };

                    var cmd = new SqlCommand(sql2, conn, t);
                    cmd.Parameters.Add(prm);
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (System.Exception ex)
                    {
                        // On failure the statement and the signed text are logged, and the
                        // exception is then rethrown so the caller sees the error.
                        Debugger.LogString(sql2);
                        Debugger.LogString(str);
                        throw ex;
                    }
                }
                if (reader != null)
                    reader.Close();

            }
        }
    }
}
