/*
 * Creates tbl_Cache, which stores a result text under a hash for one data source, with a foreign
 * key to tbl_Datasources and an index on Hash for lookups by hash.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_102 : UpgradeUnit
        {
            public version_102()
            {
                Version = 102;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // This foreign key has no cascade rules; version 103 swaps it for a cascading one,
                // and version 104 drops it along with the column.
                new SqlCommand(@"CREATE TABLE [dbo].[tbl_Cache](
                                Id int not null identity(1,1) primary key,
                                [DatasourceId] bigint not null,
                                Hash nvarchar(64),
                                Result nvarchar(max),
                                createDate datetime2(7),
                                FOREIGN KEY (DatasourceId) REFERENCES tbl_Datasources(Id)
                            );
                            CREATE INDEX [Hash_index] ON [dbo].[tbl_Cache]([Hash]);", conn, t).ExecuteNonQuery();
            }
        }
    }
}
