/*
 * Adds two nullable columns, UrlName and Publish, to tbl_Forms in one command of two statements;
 * existing forms get NULL in both columns.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_75 : UpgradeUnit
        {
            public version_75()
            {
                Version = 75;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@"ALTER TABLE [dbo].[tbl_Forms] ADD UrlName NVARCHAR(500) Null;" +
                                 $@"ALTER TABLE [dbo].[tbl_Forms] ADD Publish bit;", conn, t).ExecuteNonQuery();

            }
        }
    }
}
