/*
 * Adds two NOT NULL multi-factor settings to security_Roles, both defaulting to 0, then recomputes
 * every role's Sign through version_98.updateSign so the sign covers the new columns.
 */
using System.Data.SqlClient;
using BLL.Security;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_99 : UpgradeUnit
        {
            public version_99()
            {
                Version = 99;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($@" ALTER TABLE [dbo].[security_Roles] ADD [NeedMultiFactorAuthentication] bit not null default 0;
                             ALTER TABLE [dbo].[security_Roles] ADD [MultiFactorAuthenticationType] int not null default 0;", conn, t).ExecuteNonQuery();
                // The bit column is rendered as 'False' or 'True'; a role with both new settings
                // at 0 gets a signed text ending in 'False0'.
                version_98.updateSign(conn, t, "[dbo].[security_Roles]", "select Id, [RoleName],[ParentRole],[Detail],[Type], case when [NeedMultiFactorAuthentication] = 0 then 'False'else 'True'end,  [MultiFactorAuthenticationType] FROM [dbo].[security_Roles]");
            }

        }
    }
}
