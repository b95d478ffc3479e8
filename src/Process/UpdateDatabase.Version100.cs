/*
 * Adds a required integer Type column to tbl_Notifications inside the caller's transaction; the
 * default of 0 fills it for every existing notification row.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_100 : UpgradeUnit
        {
            public version_100()
            {
                Version = 100;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@" ALTER TABLE [dbo].[tbl_Notifications] ADD [Type] int not null default 0;", conn, t).ExecuteNonQuery();
            }

        }
    }
}
