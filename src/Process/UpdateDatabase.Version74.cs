/*
 * Creates tbl_Files, which holds uploaded file contents as varbinary(max) together with the owning
 * username, the file name, a GUID and a timestamp, clustered on an identity Id.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public partial class version_74 : UpgradeUnit
        {
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // Every column is NOT NULL and none has a default, so each insert must supply all
                // of them apart from the identity Id.
                new SqlCommand($@"CREATE TABLE [dbo].[tbl_Files](
	                                            [Id] [int] IDENTITY(1,1) NOT NULL,
	                                            [Username] [nvarchar](500) NOT NULL,
	                                            [FileName] [nvarchar](500) NOT NULL,
	                                            [Data] [varbinary](max) NOT NULL,
	                                            [GUID] [uniqueidentifier] NOT NULL,
	                                            [DateTime] [datetime2](7) NOT NULL,
                                             CONSTRAINT [PK_tbl_Files] PRIMARY KEY CLUSTERED ([Id] ASC))"
                    , conn, t).ExecuteNonQuery();

            }
        }
    }
}
