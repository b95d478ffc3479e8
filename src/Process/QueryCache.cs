/*
 * Deletes every tbl_Cache row linked to one data source through tbl_Cache_Datasource, using a raw
 * SQL command on a context of its own.
 */
using EDMs;
using System;

namespace BLL.Process
{
    public class QueryCache
    {
        public static void ClearCache(long datasourceId)
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var backup = db.Database.CommandTimeout;
                string sql = @"DELETE FROM dbo.tbl_Cache
                            WHERE id IN
                            (
                                SELECT c.Id
                                FROM dbo.tbl_DataSources d
                                        INNER JOIN dbo.tbl_Cache_Datasource cd ON d.id = cd.DatasourceId
                                        INNER JOIN dbo.tbl_Cache c ON c.id = cd.CacheId
                                WHERE d.id = {0}
                            ); ";
                // Entity Framework passes the {0} placeholder as a parameter rather than pasting
                // it into the text. The timeout is raised to 600 seconds for this delete only and
                // is restored in finally, even when the delete fails.
                try
                {
                    db.Database.CommandTimeout = 600;
                    db.Database.ExecuteSqlCommand(sql, datasourceId);
                }
                catch (Exception e)
                {
                    // The SQL text is logged before the exception is rethrown.
                    Debugger.LogString("### ClearCache Exception. SQL=" + sql);
                    throw e;
                }
                finally
                {
                    db.Database.CommandTimeout = backup;
                }
            }
        }
    }
}
