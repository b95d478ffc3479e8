/*
 * Deletes every cached row for one chart by running a parameterized SQL delete on dbo.tbl_Cache
 * through a short-lived Entity Framework context.
 */
using EDMs;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace BLL.Process
{
    public class CacheHelper
    {
        public static void ClearCacheByChartId(int chartId)
        {
            using (DashboardAppDataEntities ent = new DashboardAppDataEntities())
            {
                ent.Database.ExecuteSqlCommand("Delete from dbo.tbl_Cache where ChartId = @p", new SqlParameter("@p", chartId));
            }
        }
    }
}
