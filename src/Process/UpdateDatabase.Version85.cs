/*
 * Changes tbl_Charts.Name to nvarchar(4000) in place; existing names are kept, and the statement
 * fails if any stored value is longer than 4000 characters.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_85 : UpgradeUnit
        {
            public version_85()
            {
                Version = 85;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@"
                                            ALTER TABLE [dbo].[tbl_Charts] Alter Column Name nvarchar(4000);
                                        ", conn, t).ExecuteNonQuery();
            }
        }

    }
}
