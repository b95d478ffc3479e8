/*
 * Registers tbl_logs as a row in tbl_datasources named Logs and stores the table's column schema
 * as XML. The schema is read with a SchemaOnly reader, so no log rows are fetched. GetSchemaTable
 * turns it into a DataTable, WriteXml writes that to a string, and the string is passed as the
 * @schema parameter of the insert.
 */
using System.Data.SqlClient;
using System;
using System.Data;
using System.IO;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_89 : UpgradeUnit
        {
            public version_89()
            {
                Version = 89;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // generate SchemaTable
                DataTable dtSchema = null;
                var cmd = new SqlCommand("select top 1 * from tbl_logs", conn, t);
                var reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
                dtSchema = reader.GetSchemaTable();
                // The reader is closed here, before the insert, so the connection is free for the
                // next command.
                reader.Close();
                // change to xml
                var sw = new StringWriter();
                dtSchema.WriteXml(sw);
                var result = sw.GetStringBuilder().ToString();

                // The new row gets a fresh NEWID text as UniqueId, SystemType 1 and Version 1;
                // version 90 later changes its SystemType to 4.
                var insertCmd = new SqlCommand(@"INSERT INTO [dbo].[tbl_datasources] ([Name],[Type],[AutoReresh],[LastRefresh],[Detail],[TableName]
                            ,[Schema],[UniqueId],[PackageId],[Trash],[Owner],[Schedule],[SystemType],[Version]) 
                            VALUES (N'Logs', 2, 2147483647, getDate(), null, 'tbl_logs', @schema,
                                    cast(NEWID() as nvarchar(200)), null,0, null, null, 1, 1)
                            ", conn, t);
                insertCmd.Parameters.AddWithValue("@schema", result);
                insertCmd.ExecuteNonQuery();

            }
        }


    }
}
