/*
 * Adds a Sign column to log.Log and a Log column to tbl_Settings. Also adds a menu entry with link
 * 'logs' and type 7 under the first menu category of type 5, with its two language messages.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_79 : UpgradeUnit
        {
            public version_79()
            {
                Version = 79;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The menu row is inserted before the messages because each message finds its
                // ObjectId by selecting the menu with type 7 and link 'logs'; if no category of
                // type 5 exists, the category subquery yields NULL.
                new SqlCommand($@"ALTER TABLE [log].[Log] ADD [Sign] varbinary(64);

                            Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(
                                    (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 5), N'ممیزی', 'logs', 7, null,0,null);

                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=7 and link='logs'), 0, N'ممیزی');

                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=7 and link='logs'), 1, N'Logs');

                            ALTER TABLE [dbo].[tbl_Settings] ADD [Log] nvarchar(4000);
", conn, t).ExecuteNonQuery();

            }
        }

    }
}
