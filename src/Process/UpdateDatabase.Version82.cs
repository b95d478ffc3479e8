/*
 * Replaces the Lang 1 message for ObjectId 2169 with ObjectType 0 with 'Datasource Relations';
 * deleting first leaves exactly one message for that key triple.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_82 : UpgradeUnit
        {
            public version_82()
            {
                Version = 82;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@"

                            Delete from dbo.tbl_messages where  [ObjectType] = 0 and [ObjectId] = 2169 and [Lang] = 1;
                            Insert into dbo.tbl_messages ([ObjectType], [ObjectId], [Lang], [Message]) Values (0, 2169, 1, N'Datasource Relations');

                            ", conn, t).ExecuteNonQuery();

            }
        }

    }
}
