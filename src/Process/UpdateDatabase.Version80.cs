/*
 * Writes the default Log settings JSON into every tbl_Settings row; the doubled braces and quotes
 * are escapes in the interpolated verbatim string, so the stored text begins {"login":true.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_80 : UpgradeUnit
        {
            public version_80()
            {
                Version = 80;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@"UPDATE [dbo].[tbl_Settings] SET [Log] = N'{{""login"":true,""showDashboard"":true,""showChart"":false,""management"":true}}';", conn, t).ExecuteNonQuery();

            }
        }
    }
}
