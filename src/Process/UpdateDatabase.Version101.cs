/*
 * Creates tbl_Location_Ip with indexes on its From, To and Country columns, then fills it from the
 * assets/locations.txt file under the server root path. The file's lines are inserted in batches
 * of at most 1000 rows per statement, all within the caller's transaction.
 */
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_101 : UpgradeUnit
        {
            public version_101()
            {
                Version = 101;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand(@"CREATE TABLE [dbo].[tbl_Location_Ip](
                                Id int not null identity(1,1) primary key,
                                [From] float not null,
                                [To] float not null,
                                Code nvarchar(2),
                                Country nvarchar(64)
                            );
                            CREATE INDEX [From] ON [dbo].[tbl_Location_Ip]([From]);
                            CREATE INDEX [To] ON [dbo].[tbl_Location_Ip]([To]);
                            CREATE INDEX [Country] ON [dbo].[tbl_Location_Ip]([Country]);
", conn, t).ExecuteNonQuery();
                var fileName = StaticSettings.ServerRootPath + "/assets/locations.txt";
                var lines = File.ReadAllLines(fileName);

                // Batch count example: 2500 lines gives ceiling(2.5) = 3 rounds of 1000, 1000 and
                // 500 rows; an empty file gives 0 rounds and no insert.
                var roundCount = System.Math.Ceiling(lines.Length * 1f / 1000);
                for (int i = 0; i < roundCount; i++)
                {
                    var count = (lines.Length - (i * 1000)) > 1000 ? 1000 : lines.Length - (i * 1000);
                    var rows = lines.Skip(i * 1000).Take(count).ToList();
                    // Each line is pasted in as one row of the VALUES list, so it must already be
                    // a parenthesized tuple for From, To, Code and Country; the server fills the
                    // identity Id.
                    new SqlCommand("insert into [dbo].[tbl_Location_Ip] values " + string.Join(",\r\n", rows), conn, t).ExecuteNonQuery();
                }
            }

        }
    }
}
