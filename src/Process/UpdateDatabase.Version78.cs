/*
 * Creates tbl_PublishDashboard, which records a menu and a user per row with a Url, an optional
 * AlternateSystemUser and an Enable flag defaulting to 0, and adds a Type column to
 * security_Roles.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_78 : UpgradeUnit
        {
            public version_78()
            {
                Version = 78;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // Type on security_Roles is NOT NULL with default 0, so every existing role is
                // filled with 0.
                new SqlCommand($@"
                            CREATE TABLE [dbo].[tbl_PublishDashboard]  (
                                Id int not null identity(1,1) constraint pk_tbl_PublishDashboard primary key,
                                MenuId int not null,
                                UserId int not null,
                                AlternateSystemUser int,
                                Enable bit NOT NULL DEFAULT 0,
                                Url nvarchar(1000) not null
                            );
                            ALTER TABLE [dbo].[security_Roles] ADD [Type] int NOT NULL DEFAULT 0;
", conn, t).ExecuteNonQuery();


            }
        }

    }
}
