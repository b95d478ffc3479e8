/*
 * Gives tbl_OnlineUsers an identity Id as its primary key and adds Agent and a Type column
 * defaulting to 0. Any existing primary key is dropped first, because a table can hold only one.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_94 : UpgradeUnit
        {
            public version_94()
            {
                Version = 94;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The drop statements are built from sys.key_constraints because the existing
                // key's name is not known in advance. @q gets one ';ALTER TABLE ... DROP
                // CONSTRAINT name' for each primary key found, and EXEC runs only when one exists.
                // Adding the identity column also numbers the existing rows.
                new SqlCommand($@"IF EXISTS
                                (
                                    SELECT name
                                    FROM sys.key_constraints
                                    WHERE [type] = 'PK'
                                          AND [parent_object_id] = OBJECT_ID('dbo.tbl_OnlineUsers')
                                )
                                    BEGIN
                                        DECLARE @q NVARCHAR(MAX)= '';
                                        SELECT @q+=';ALTER TABLE dbo.tbl_OnlineUsers DROP CONSTRAINT ' + name
                                        FROM sys.key_constraints
                                        WHERE [type] = 'PK'
                                              AND [parent_object_id] = OBJECT_ID('dbo.tbl_OnlineUsers');
                                        EXEC (@q);
                                END;
                                ALTER TABLE [dbo].[tbl_OnlineUsers] ADD Id INT NOT NULL IDENTITY(1, 1) PRIMARY KEY;
                                ALTER TABLE [dbo].[tbl_OnlineUsers] ADD [Agent] NVARCHAR(4000);
                                ALTER TABLE [dbo].[tbl_OnlineUsers] ADD [Type] INT NOT NULL DEFAULT 0;", conn, t).ExecuteNonQuery();
            }
        }
    }
}
