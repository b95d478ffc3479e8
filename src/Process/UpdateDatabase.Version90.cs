/*
 * Sets SystemType to 4 on every data source whose TableName is 'tbl_logs', which includes the Logs
 * row that version 89 inserted with SystemType 1.
 */
using System.Data.SqlClient;
using System;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_90 : UpgradeUnit
        {
            public version_90()
            {
                Version = 90;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@"update [dbo].[tbl_datasources] SET [SystemType]= 4 where [TableName] = 'tbl_logs'", conn, t).ExecuteNonQuery();

            }
        }


    }
}
