/*
 * Upgrades the application database one schema version at a time: each block runs when oldVersion
 * is below its threshold, so a database at version 58 runs the blocks for 59 through 67 in
 * ascending order. Data steps (55, 57, 59) read rows through Helper.ExecSqlQuery and write each
 * row back with a formatted UPDATE via Helper.ExecSqlNonQuery. Schema steps issue SqlCommand
 * objects bound to conn and the transaction t. Later blocks rely on objects that earlier ones
 * create, such as tbl_Messages and the Owner column before the inserts for 61, and tbl_Forms
 * before tbl_Menu_Form in 64, so the block order must be kept.
 */
using System;
using System.Data.SqlClient;
using System.Configuration;
using BLL.Process.DataSource;
using EDMs;
using System.Linq;
using System.Collections.Generic;
using BLL.Process.DataProvider.OlapForm;
using System.Web.Script.Serialization;
using BLL.Log;
using System.Threading.Tasks;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {

        /// <summary>
        /// Only the SqlCommand steps are given conn and t, so they run on that connection inside
        /// that transaction; the Helper calls are not passed either of them.
        /// </summary>
        public static async Task onUpgrade( SqlConnection conn, int oldVersion, int newVersion, SqlTransaction t)
        {
            // The entity context is shared by the version 55 block, which saves it, and the
            // version 57 block, which hands it to deleteUnusedTables.
            var dbx = new DashboardAppDataEntities();
            if (oldVersion < 55)
            {
                // Only data sources of types 1, 2 and 3 have their Detail text rewritten here.
                var reader = Helper.ExecSqlQuery("select Id, Detail from tbl_DataSources where [Type] in (1,2,3)");
                try
                {
                    while (reader.Read())
                    {
                        // An unboxing cast needs the column's exact CLR type, so Id must come back
                        // as a bigint; a mismatch throws InvalidCastException, which the catch
                        // below handles.
                        var Id = (long)reader[0];
                        var detail = (string)reader[1];
                        var data = DataSourceDetailNew.Decode(detail);
                        // The decoded detail has its Password value passed through the security
                        // helper, and the whole detail is then encoded again before it is written
                        // back.
                        data.Password = BLL.Security.Obfuscator.Obfuscate(data.Password, null);
                        var detailNew = DataSourceDetailNew.Encode(data);
                        // Doubling each single quote keeps the encoded detail valid inside the
                        // N'...' literal; for example, O'Neil becomes O''Neil.
                        Helper.ExecSqlNonQuery(String.Format("Update tbl_DataSources Set Detail = N'{0}' Where Id = {1}", detailNew?.Replace("'", "''"), Id), null);
                    }
                }
                catch (Exception) { reader.Close(); }
                dbx.SaveChanges();
            }

            if (oldVersion < 57)
            {
                // Selects the Detail of every chart that is linked through tbl_DataSource_Chart to
                // a data source of type 1.
                var reader = Helper.ExecSqlQuery(@"select c.Id, c.Detail from tbl_Charts c
                    inner join tbl_DataSource_Chart dc on c.Id = dc.ChartId
                    inner join tbl_DataSources d on d.Id = dc.DatasourceNewId
                    where d.[Type] = 1");

                while (reader.Read())
                {
                    // This cast sits outside any try, so a non-int Id throws out of onUpgrade.
                    int Id = (int)reader[0];
                    var detail = (string)reader[1];
                    // The one-element list produces exactly one task, which is awaited below. The
                    // lambda writes to the captured detail variable, so the UPDATE that follows
                    // sees the rewritten text.
                    var tasks = new string[] { "" }.ToList().Select(chart => Task.Run(async () =>
                    {
                        try
                        {
                            // The rewrite works on a copy and assigns it back to detail only after
                            // every series has been handled, so a failure partway through leaves
                            // detail as it was read.
                            var detailSave = detail;
                            var chartInfo = ChartInfo.GetChartInfo(Id);
                            var callGetOlapResult = new GetOlapResult("Admin");
                            callGetOlapResult.SetChartInfo(chartInfo, default);
                            // Runs the chart's query to obtain the JSON from which the series
                            // labels and captions are taken.
                            var xx = await callGetOlapResult.getResult(new Stack<KeyValue>(), new List<BLL.Security.UsersProperty>(), null, null);
                            var serializer = new JavaScriptSerializer();
                            dynamic objDetail = serializer.DeserializeObject(detail);
                            dynamic objData = serializer.DeserializeObject(xx);
                            // JavaScriptSerializer turns JSON arrays into object[] and JSON
                            // objects into Dictionary<string, object>, which is what these casts
                            // and indexers rely on.
                            object[] labels = objData["series"]["labels"];
                            object[] labelsCaptions = objData["seriesLablesCaptions"];
                            // If chartProp or series is missing, series is null; the dictionary
                            // cast then gives null, .Keys throws, the catch swallows it, and the
                            // original detail is written back unchanged.
                            dynamic series = objDetail["chartProp"]?["series"];

                            (series as Dictionary<string, object>).Keys.ToList().ForEach(serie =>
                            {
                                // Each series key is matched by exact, case-sensitive string
                                // equality against the caption list, and that position is used to
                                // pick the label from labels.
                                var index = labelsCaptions.ToList().FindIndex((object lable) => lable.ToString().Equals(serie));
                                // A series key with no matching caption is left as it is.
                                if (index == -1) return;
                                var seriaNew = labels[index].ToString();
                                // Replaces every quoted occurrence anywhere in the JSON text, not
                                // only the key. For example, with key "A", caption "A" at index 2
                                // and labels[2] "m1", every "A" in the text becomes "m1".
                                detailSave = detailSave.Replace("\"" + serie + "\"", "\"" + seriaNew + "\"" );
                            });
                            detail = detailSave;
                        }
                        catch (Exception) { }
                    })).ToList();
                    
                    await Task.WhenAll(tasks);
                    // The row is written even when the task failed, in which case detail still
                    // holds the value read from the database.
                    Helper.ExecSqlNonQuery(String.Format("Update tbl_Charts Set Detail = N'{0}' Where Id = {1}", detail?.Replace("'", "''"), Id), null);
                }
                deleteUnusedTables(dbx, conn, t);
            }

            if (oldVersion < 58)
            {
                // Creates tbl_OnlineUsers with no primary key; Token holds at most 32 characters.
                var upgradeCommand = new SqlCommand(@"CREATE TABLE [dbo].[tbl_OnlineUsers](
	                                [UserId] [int] NOT NULL,
	                                [LastLogin] [datetime] NULL,
	                                [LastActivity] [datetime] NULL,
	                                [Token] [nvarchar](32) NULL)", conn, t);
                upgradeCommand.ExecuteNonQuery();
            }
            if (oldVersion < 59)
            {
                // Unlike the version 57 block, this one visits every chart, whatever its data
                // source.
                var reader = Helper.ExecSqlQuery("select c.Id, c.Detail from tbl_Charts c");
                var serializer = new JavaScriptSerializer();
                while (reader.Read())
                {
                    int Id = (int)reader[0];
                    var detail = (string)reader[1];

                    try
                    {
                        var objDetail = serializer.DeserializeObject(detail);
                        // Any chart whose Detail is not a JSON object containing chartProp.info
                        // throws here, and the row is then written back unchanged.
                        var chartProp = (objDetail as Dictionary<string, object>)["chartProp"];
                        var info = (chartProp as Dictionary<string, object>)["info"] as Dictionary<string, object>;
                        // A font entry is added only when info has none, so fonts that are already
                        // present are kept.
                        if(!info.ContainsKey("font")){
                            // The serializer writes this anonymous object as a JSON object whose
                            // keys are its property names.
                            info.Add("font", new { enable = true, fontColor = "#333333", bold = false, fontSize = "30px", fontFamily = "Droid", datalablFormat = ",.2f", axislablFormat = ",.2f" });
                        }
                        detail = serializer.Serialize(objDetail);
                    }
                    catch (Exception) { }
                    // Every row is written back, changed or not.
                    Helper.ExecSqlNonQuery(String.Format("Update tbl_Charts Set Detail = N'{0}' Where Id = {1}", detail?.Replace("'", "''"), Id), null);
                }
            }
            if (oldVersion < 60)
            {
                // When the setting is missing this defaults to "true"; bool.Parse throws on any
                // value other than true or false, ignoring case.
                if (bool.Parse(ConfigurationManager.AppSettings["useColumnStoreIndex"] ?? "true"))
                {
                    // FOR XML PATH('') joins one ";DROP INDEX [name] ON table" fragment per
                    // matching index into a single batch. Only indexes that are not primary keys
                    // and not unique, on user tables whose names match 'dsc_%', are included.
                    var upgradeCommand = new SqlCommand(@"
                            DECLARE @qry NVARCHAR(MAX);
                            SELECT @qry =
                                          (
                                           SELECT ';DROP INDEX ['+ind.name+'] ON '+t.name --,
                                           FROM sys.indexes ind
                                                INNER JOIN sys.tables t ON ind.object_id = t.object_id
                                           WHERE ind.is_primary_key = 0
                                                 AND ind.is_unique = 0
                                                 AND ind.is_unique_constraint = 0
                                                 AND t.is_ms_shipped = 0
				                                 AND t.name LIKE 'dsc_%'
                                           FOR XML PATH('')
                                          );
                            EXECUTE (@qry);
                            ", conn, t);
                    upgradeCommand.ExecuteNonQuery();
                }
            }
            if (oldVersion < 61)
            {
                var upgradeCommand = new SqlCommand(@"CREATE TABLE [dbo].[tbl_Messages](
	                            [Id] [int] IDENTITY(1,1) NOT NULL,
	                            [ObjectType] [int] NOT NULL,
	                            [ObjectId] [int] NOT NULL,
	                            [Lang] [int] NOT NULL,
	                            [Message] [nvarchar](500) NOT NULL)", conn, t);
                upgradeCommand.ExecuteNonQuery();
                // The Owner column has to exist before the next insert, which names [Owner].
                upgradeCommand = new SqlCommand(@"alter table dbo.tbl_menus add Owner int null", conn, t);
                upgradeCommand.ExecuteNonQuery();
                // The menu row is inserted first so that both message rows, for Lang 0 and Lang 1,
                // can find its Id by type 11 and link. The doubled quote in the English text is an
                // escaped apostrophe in T-SQL.
                upgradeCommand = new SqlCommand(@"Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(
                                    (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 2), N'همگام‌سازی متغیرهای کاربری', 'syncUserVariablesList', 11, null,0,null);
                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=11 and link='syncUserVariablesList'), 0, N'همگام‌سازی متغیرهای کاربری');
                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=11 and link='syncUserVariablesList'), 1, N'Sync User''s Variables');
                            
", conn, t);
                upgradeCommand.ExecuteNonQuery();
                // Creates the table that holds, for each data source, the username column, value
                // column and variable name, plus a nullable LastSyncTime.
                upgradeCommand = new SqlCommand(@"
                            CREATE TABLE [dbo].tbl_SyncUserVariables (
                                Id int not null identity(1,1) constraint pk_ImagenesUsario primary key,
                                DatasourceId int not null,
                                UsernameColumn nvarchar(1000) not null,
                                VariableValueColumn nvarchar(1000) not null,
                                VariableName nvarchar(1000) not null,
                                LastSyncTime datetime2 null,
                            )", conn, t);
                upgradeCommand.ExecuteNonQuery();
            }
            if (oldVersion < 62)
            {
                // Because both columns are NOT NULL with default 0, every existing user row
                // receives 0.
                var upgradeCommand = new SqlCommand(@"ALTER TABLE [dbo].[security_users] ADD ForceChangePass bit not null default 0;
                                     ALTER TABLE [dbo].[security_users] ADD PasswordPolicy bit not null default 0;",
                                     conn, t);
                upgradeCommand.ExecuteNonQuery();
            }
            if (oldVersion < 63)
            {
                var upgradeCommand = new SqlCommand(@"
                            CREATE TABLE dbo.tbl_Forms (
                                Id int not null identity(1,1) constraint pk_Forms primary key,
                                Name nvarchar(300) null,
                                Detail nvarchar(max) null,
                                TableName nvarchar(150) not null,
                                CreateDate datetime2 not null default getdate(),
                                EditedDate datetime2 not null default getdate(),
                                Owner int null,
                                Edited int null
                            );", conn, t);
                upgradeCommand.ExecuteNonQuery();
            }

            if (oldVersion < 64)
            {
                // The NOT NULL default of 0 fills SystemType for every existing data source.
                var upgradeCommand = new SqlCommand(@"ALTER TABLE [dbo].[tbl_DataSources] ADD SystemType int not null default 0;", conn, t);
                upgradeCommand.ExecuteNonQuery();
                // Both foreign keys cascade on delete, so a link row is removed when its menu or
                // its form is deleted; tbl_Forms must already exist from the version 63 block.
                upgradeCommand = new SqlCommand(@"CREATE TABLE dbo.tbl_Menu_Form(
                                        Id int not null identity(1,1) constraint pk_menu_form primary key,
                                        MenuId int not null,
                                        FormId int not null,
                                        CONSTRAINT FK_MenuId_Menus FOREIGN KEY (MenuId) REFERENCES dbo.tbl_Menus (Id) ON DELETE CASCADE,    
                                        CONSTRAINT FK_FormId_Forms FOREIGN KEY (FormId) REFERENCES dbo.tbl_Forms (Id) ON DELETE CASCADE
                                    );", conn, t);
                upgradeCommand.ExecuteNonQuery();
            }

            if (oldVersion < 65)
            {
                // Messages with ObjectType 1 label the new category of type 6, and messages with
                // ObjectType 0 label the new menu of type 12. Each lookup uses top 1, so it relies
                // on these types being unique.
                var upgradeCommand = new SqlCommand(@"            INSERT INTO [dbo].[tbl_MenuCategories] ( [MainMenuId], [Name], [Type]) VALUES (3, N'فرم‌ها', 6);
                                        INSERT INTO [dbo].[tbl_Messages] ( [ObjectType], [ObjectId], [Lang], [Message]) VALUES (1, (select top 1 Id from tbl_MenuCategories where [Type] = 6) , 0, N'فرم‌ها');
                                        INSERT INTO [dbo].[tbl_Messages] ( [ObjectType], [ObjectId], [Lang], [Message]) VALUES (1, (select top 1 Id from tbl_MenuCategories where [Type] = 6) , 1, N'Forms');
                                        
                                        INSERT INTO[dbo].[tbl_Menus] ( [MenuCategoryId], [Name], [Link], [Type], [Detail]) VALUES( (select top 1 Id from tbl_MenuCategories where [Type] = 6), N'فرم‌ها', N'forms/list', 12, NULL);
                                        INSERT INTO [dbo].[tbl_Messages] ( [ObjectType], [ObjectId], [Lang], [Message]) VALUES (0, (select top 1 Id from tbl_Menus where [Type] = 12) , 0, N'فرم‌ها');
                                        INSERT INTO [dbo].[tbl_Messages] ( [ObjectType], [ObjectId], [Lang], [Message]) VALUES (0, (select top 1 Id from tbl_Menus where [Type] = 12) , 1, N'Forms');

                                        UPDATE [dbo].[tbl_MenuCategories] set [Order] = 1000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 1);
                                        UPDATE [dbo].[tbl_MenuCategories] set [Order] = 2000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 2);
                                        UPDATE [dbo].[tbl_MenuCategories] set [Order] = 3000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 6);
                                        UPDATE [dbo].[tbl_MenuCategories] set [Order] = 4000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 4);
                                        UPDATE [dbo].[tbl_MenuCategories] set [Order] = 5000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 5);",
                                     conn, t);
                upgradeCommand.ExecuteNonQuery();
            }
            if (oldVersion < 66)
            {
                // Comments cascade with their chart or data source, but not with users. The
                // self-reference on ParentId is added after the table exists and uses NO ACTION,
                // so a parent comment cannot be deleted while it still has replies.
                var upgradeCommand = new SqlCommand(@"Create Table dbo.tbl_Comments(
                                Id int not null identity(1,1) constraint pk_Comments primary key,
                                CreateDate datetime2 not null default getdate(),
                                EditedDate datetime2 not null default getdate(),
                                Owner int,
                                Edited int null,
                                ChartId int,
                                DatasourceId bigint,
                                DashboardId int,
                                ChartVersion int,
                                DatasourceVersion int,
                                DashboardVersion int,
                                Dimention nvarchar(255) null,
                                Label nvarchar(255) null,
                                Measure nvarchar(255) null,
                                Value float null,
                                Filters nvarchar(max) null,
                                Data nvarchar(max) null,
                                WhereHash char(64) not null,
                                Comment nvarchar(max) not null,
                                ParentId int null,

                                CONSTRAINT FK_ChartId_Charts FOREIGN KEY (ChartId)     
                                    REFERENCES dbo.tbl_Charts (Id)     
                                    ON DELETE CASCADE    
                                    ON UPDATE CASCADE,    

                                CONSTRAINT FK_DatasourceId_Datasource FOREIGN KEY (DatasourceId)     
                                    REFERENCES dbo.tbl_Datasources (Id)     
                                    ON DELETE CASCADE    
                                    ON UPDATE CASCADE,  
  
                                CONSTRAINT FK_Owner_Users FOREIGN KEY (Owner)     
                                    REFERENCES dbo.security_Users (Id),     

                                CONSTRAINT FK_Edited_Users FOREIGN KEY (Edited)     
                                    REFERENCES dbo.security_Users (Id),
         
                            );

                            ALTER TABLE dbo.tbl_Comments ADD CONSTRAINT FK_tbl_Comments_tbl_Comments FOREIGN KEY (ParentId) 
                                    REFERENCES dbo.tbl_Comments (Id) 
                                    ON UPDATE  NO ACTION 
	                                ON DELETE  NO ACTION;

                            ALTER TABLE [dbo].[tbl_DataSources] ADD Version int not null default 1;
                            ALTER TABLE [dbo].[tbl_Charts] ADD Version int not null default 1;

                            CREATE NONCLUSTERED INDEX [NonClusteredIndex-whereHash] ON [dbo].[tbl_Comments]
                            (
	                            [WhereHash] ASC
                            )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON);

                            CREATE NONCLUSTERED INDEX [NonClusteredIndex-Username] ON [dbo].[security_Users]
                            (
	                            [Username] ASC
                            )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON);

                            CREATE NONCLUSTERED INDEX [NonClusteredIndex-Object-Type] ON [dbo].[security_PermissionsInRoles]
                            (
	                            [ObjectType] ASC,
	                            [ObjectId] ASC
                            )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON);

", conn, t);
                upgradeCommand.ExecuteNonQuery();
            }
            if (oldVersion < 67)
            {
                // The new column is nullable, so existing charts get NULL.
                var command = new SqlCommand("alter table dbo.tbl_charts add LastVersionChartId int null;", conn, t);
                command.ExecuteNonQuery();
            }
        }
    }
}
