/*
 * Creates tbl_LoginHistory, with one row per entry holding the username, a result bit, the user
 * agent, detail text and the IP, plus a Date that defaults to the current time; version 97 adds a
 * Type column to it.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_92 : UpgradeUnit
        {
            public version_92()
            {
                Version = 92;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@"CREATE TABLE [dbo].[tbl_LoginHistory] (
                                Id int not null identity(1,1) primary key,
                                Date datetime2(7) default getdate(),
                                username nvarchar(400),
                                result bit,
                                UserAgent nvarchar(4000),
                                detail nvarchar(max),
                                IP nvarchar(32)
                            );", conn, t).ExecuteNonQuery();

            }
        }
    }
}
