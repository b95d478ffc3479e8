/*
 * Creates tbl_Logs, with one row per logged operation holding user, client address and agent,
 * entity type, operation, result code, detail text and a Sign of up to 64 bytes; every column
 * except Id is nullable.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_87 : UpgradeUnit
        {
            public version_87()
            {
                Version = 87;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // Version 88 then replaces the Date column with separate date and time columns,
                // and version 89 registers this table as a data source.
                new SqlCommand($@"
                            CREATE TABLE [dbo].[tbl_Logs](
                                                [Id] int NOT NULL IDENTITY(1,1) PRIMARY KEY,
	                                            Date datetime2,
	                                            Username nvarchar(200),
	                                            ClientIp nvarchar(100),
	                                            ClientAgent nvarchar(4000),
	                                            EntityType nvarchar(100),
	                                            Operation nvarchar(100),
	                                            ResultCode nvarchar(100),
	                                            Detail nvarchar(max),
                                                [Sign] [varbinary](64) NULL);

", conn, t).ExecuteNonQuery();

            }
        }


    }
}
