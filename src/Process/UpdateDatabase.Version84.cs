/*
 * Adds a nullable nvarchar(max) column named JsonProps to tbl_Settings; existing rows get NULL,
 * and this unit writes no value into it.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_84 : UpgradeUnit
        {
            public version_84()
            {
                Version = 84;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@"
                                            ALTER TABLE [dbo].[tbl_Settings] ADD JsonProps nvarchar(max);
                                        ", conn, t).ExecuteNonQuery();
            }
        }

    }
}
