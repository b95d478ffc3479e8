/*
 * Adds a nullable integer DefaultRole column to tbl_Settings; existing settings rows get NULL, and
 * this unit writes no value into it.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_83 : UpgradeUnit
        {
            public version_83()
            {
                Version = 83;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@"
                                           ALTER TABLE [dbo].[tbl_Settings] ADD [DefaultRole] int;

                                        ", conn, t).ExecuteNonQuery();
            }
        }

    }
}
