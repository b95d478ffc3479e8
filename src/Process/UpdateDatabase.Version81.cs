/*
 * Creates security_RoleAdmins, which pairs a role with a user. Its foreign keys to security_Roles
 * and security_Users delete the pair when either side is deleted, and they block updates to a
 * referenced Id.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_81 : UpgradeUnit
        {
            public version_81()
            {
                Version = 81;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // DROP TABLE IF EXISTS runs first, so running this unit on a database that already
                // has the table discards every row in it before the table is recreated.
                new SqlCommand($@"DROP TABLE IF EXISTS dbo.security_RoleAdmins;
                                          CREATE TABLE [dbo].[security_RoleAdmins](
                                                [Id] int NOT NULL IDENTITY(1,1) PRIMARY KEY,
	                                            [RoleId] [int] NOT NULL,
	                                            [UserId] [int] NOT NULL);

                                                ALTER TABLE dbo.security_RoleAdmins ADD CONSTRAINT
	                                                FK_security_RoleAdmins_security_Users FOREIGN KEY ( UserId) REFERENCES dbo.security_Users (Id)
                                                     ON UPDATE  NO ACTION ON DELETE  CASCADE ;

                                                ALTER TABLE dbo.security_RoleAdmins ADD CONSTRAINT
	                                                FK_security_RoleAdmins_security_Roles FOREIGN KEY(RoleId) REFERENCES dbo.security_Roles (Id) 
                                                    ON UPDATE  NO ACTION ON DELETE  CASCADE ;
", conn, t).ExecuteNonQuery();

            }
        }

    }
}
