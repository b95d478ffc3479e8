/*
 * Replaces the foreign key on tbl_Cache with one that cascades updates and deletes from
 * tbl_DataSources, so deleting a data source also deletes its cache rows.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_103 : UpgradeUnit
        {
            public version_103()
            {
                Version = 103;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The name to drop is looked up in sys.foreign_keys because the key that version
                // 102 declared without a name got a server-generated name; the new key is then
                // added under a fixed name.
                new SqlCommand(@"declare @q nvarchar(4000);
                            SELECT @q = 'ALTER TABLE dbo.tbl_Cache DROP CONSTRAINT ' +  dc.Name
                            FROM sys.tables t
                            INNER JOIN sys.foreign_keys dc ON t.object_id = dc.parent_object_id
                            where t.name = 'tbl_Cache';
                            execute (@q);

                            ALTER TABLE dbo.tbl_Cache ADD CONSTRAINT
	                            FK__tbl_Cache__Datas__7B72C2E9 FOREIGN KEY
	                            (DatasourceId) REFERENCES dbo.tbl_DataSources
	                            (Id) ON UPDATE  CASCADE 
                                     ON DELETE  CASCADE ", conn, t).ExecuteNonQuery();
            }
        }
    }
}
