/*
 * Adds a Type column to tbl_LoginHistory; because it is NOT NULL with default 0, every existing
 * login history row gets 0.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_97 : UpgradeUnit
        {
            public version_97()
            {
                Version = 97;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@" ALTER TABLE [dbo].[tbl_LoginHistory] ADD [Type] INT NOT NULL DEFAULT 0 ;", conn, t).ExecuteNonQuery();
            }
        }
    }
}
