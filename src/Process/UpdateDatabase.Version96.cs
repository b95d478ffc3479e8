/*
 * Creates tbl_FileCache, which holds binary Data with a Name, Type and Username per row. Date
 * defaults to the current time and GUID to a new NEWID value, so inserts need to supply only Data,
 * Type and the optional text columns.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_96 : UpgradeUnit
        {
            public version_96()
            {
                Version = 96;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@"CREATE TABLE [dbo].[tbl_FileCache] (
                                Id int not null identity(1,1) primary key,
                                Date datetime2(7) default getdate(),
                                Username nvarchar(400),
                                Name nvarchar(400),
                                [Type] INT NOT NULL,
	                            [Data] [varbinary](max) NOT NULL,
	                            [GUID] [uniqueidentifier] NOT NULL default newid()
                            );", conn, t).ExecuteNonQuery();
            }
        }
    }
}
