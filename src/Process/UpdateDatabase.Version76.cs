/*
 * Creates tbl_Notifications, with one row per notification for a user, referring to a chart and a
 * menu by id, and holding a read flag, an alert title and free-text content.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_76 : UpgradeUnit
        {
            public version_76()
            {
                Version = 76;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // DateTime, UserId, Readed, ChartId and MenuId are NOT NULL with no defaults, so
                // inserts must set them; version 100 adds the Type column later.
                new SqlCommand($@"CREATE TABLE [dbo].[tbl_Notifications] ( 	                                            
                                                [Id] [int] IDENTITY(1,1) NOT NULL,
	                                            [DateTime] [datetime2](7) NOT NULL,
	                                            [UserId] [int] NOT NULL,
	                                            [Readed] [bit] NOT NULL,
	                                            [ChartId] [int] NOT NULL,
	                                            [MenuId] [int] NOT NULL,
	                                            [AlertTitle] [nvarchar](1000),
	                                            [Content] [nvarchar](max),
                                                CONSTRAINT [PK_tbl_Notifications] PRIMARY KEY CLUSTERED ([Id] ASC))", conn, t).ExecuteNonQuery();
            }
        }
    }
}
