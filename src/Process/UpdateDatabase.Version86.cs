/*
 * Adds an 'upload_chart' menu of type 13 under the first category of type 1, with its two language
 * messages. It also creates tbl_CustomCharts with Name, Java, Css and Detail text columns, adds
 * IsCustom to tbl_Charts and Owner to tbl_Packages, and moves the 'logs' menu from type 7 to type
 * 14.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_86 : UpgradeUnit
        {
            public version_86()
            {
                Version = 86;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The menu insert must come before the message inserts, which look the menu up by
                // type 13 and link 'upload_chart'. IsCustom is NOT NULL with default 0, so every
                // existing chart becomes non-custom.
                new SqlCommand($@"
                            Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(
                                    (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 1), N'آپلود نمودار جدید', 'upload_chart', 13, null,0,null);

                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=13 and link='upload_chart'), 0, N'آپلود نمودار جدید');
                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=13 and link='upload_chart'), 1, N'Upload Chart');

                            CREATE TABLE [dbo].[tbl_CustomCharts](
                                                [Id] int NOT NULL IDENTITY(1,1) PRIMARY KEY,
	                                            Name nvarchar(4000),
	                                            Java nvarchar(max),
	                                            Css nvarchar(max),
	                                            Detail nvarchar(max));

                            ALTER TABLE [dbo].[tbl_Charts] ADD IsCustom bit not null default 0;
                            ALTER TABLE [dbo].[tbl_Packages] ADD Owner int;
                            UPDATE [dbo].[tbl_Menus] set [type] = 14 where Link = 'logs';

", conn, t).ExecuteNonQuery();

            }
        }

    }
}
