/*
 * Moves the link between cache entries and data sources out of tbl_Cache into a new join table,
 * tbl_Cache_Datasource, so one cache row can be tied to several data sources. Both foreign keys on
 * the join table cascade on update and delete, and the table has a composite index on DatasourceId
 * and CacheId.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_104 : UpgradeUnit
        {
            public version_104()
            {
                Version = 104;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The foreign key must be dropped first, because SQL Server will not drop the
                // DatasourceId column while a constraint still refers to it; existing links are
                // not copied into the new table.
                new SqlCommand(@"declare @q nvarchar(4000);
                            SELECT @q = 'ALTER TABLE dbo.tbl_Cache DROP CONSTRAINT ' +  dc.Name
                            FROM sys.tables t
                            INNER JOIN sys.foreign_keys dc ON t.object_id = dc.parent_object_id
                            where t.name = 'tbl_Cache';
                            execute (@q);

                            Alter table dbo.tbl_Cache drop column DatasourceId;

                            CREATE TABLE [dbo].[tbl_Cache_Datasource](
                                Id int not null identity(1,1) primary key,
                                [DatasourceId] bigint not null,
                                CacheId int not null,
                                FOREIGN KEY (DatasourceId) REFERENCES tbl_Datasources(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                                FOREIGN KEY (CacheId) REFERENCES tbl_Cache(Id) ON DELETE CASCADE ON UPDATE CASCADE
                            );
                            CREATE INDEX [DatasourceId-CacheId-INDEX] ON [dbo].[tbl_Cache_Datasource](DatasourceId, CacheId);", conn, t).ExecuteNonQuery();
            }
        }
    }
}
