/*
 * Adds a State column to security_users; because it is NOT NULL with default 0, every existing
 * user is filled with 0.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_93 : UpgradeUnit
        {
            public version_93()
            {
                Version = 93;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@"Alter Table [dbo].[security_users] Add [State] int not null default 0", conn, t).ExecuteNonQuery();
            }
        }
    }
}
