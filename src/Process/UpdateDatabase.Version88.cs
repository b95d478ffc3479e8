/*
 * Replaces tbl_Logs.Date (datetime2) with a Date of type date and adds Time and Subject, so the
 * old Date values are discarded. The new Date and Time default to the current date and time of
 * day, but rows already present get NULL because the added columns are nullable.
 */
using System.Data.SqlClient;
using System;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_88 : UpgradeUnit
        {
            public version_88()
            {
                Version = 88;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@"ALTER TABLE [dbo].[tbl_Logs] DROP COLUMN Date;
                            ALTER TABLE [dbo].[tbl_Logs] ADD [Date] date DEFAULT getdate();
                            ALTER TABLE [dbo].[tbl_Logs] ADD [Time] time(3) DEFAULT convert(time(3), getdate());
                            ALTER TABLE [dbo].[tbl_Logs] ADD [Subject] nvarchar(400);"
                            , conn, t).ExecuteNonQuery();

            }
        }


    }
}
