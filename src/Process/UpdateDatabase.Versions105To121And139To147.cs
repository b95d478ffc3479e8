/*
 * Schema and data upgrade steps for a SQL Server database, with one nested UpgradeUnit subclass
 * per version number. Most units set Version in their constructor and override upgrade, which
 * receives an open SqlConnection and SqlTransaction and hands them to the SqlCommands it creates,
 * so those statements join that transaction. Most steps are plain DDL that adds columns, tables or
 * indexes. A few also rewrite data: version_105 minifies stored chart scripts, version_108
 * regrants permissions, version_113 moves inline menu pictures into tbl_Files, and version_121
 * signs every row of seven tables through its static updateSign helper.
 */
namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public partial class version_105 : UpgradeUnit
        {
            /// <summary>
            /// Adds MinifyJs and MinifyCss, then fills them row by row: each chart's Java and Css
            /// text is minified with the Microsoft Ajax Minifier and written back by Id. The ALTER
            /// runs as its own command before any UPDATE names the new columns, because SQL Server
            /// resolves column names when a batch is compiled.
            /// </summary>
            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                new System.Data.SqlClient.SqlCommand(@"alter TABLE [dbo].[tbl_CustomCharts] Add MinifyJs nvarchar(max);
                            alter TABLE [dbo].[tbl_CustomCharts] Add MinifyCss nvarchar(max)", conn, t).ExecuteNonQuery();

                var reader = new System.Data.SqlClient.SqlCommand(@"select Id, Java, Css From [dbo].[tbl_CustomCharts]", conn, t).ExecuteReader();
                // The loop ends after the last chart row, so a table with no rows leaves both new
                // columns NULL everywhere.
                while (reader != null && reader.Read())
                {
                    // Id is cast straight to int, so the column must come back as an int.
                    var id = (int)reader[0];
                    // A NULL column comes back as DBNull, whose ToString is an empty string, so
                    // java and css are empty strings rather than null for charts without script or
                    // style.
                    var java = reader[1]?.ToString();
                    var css = reader[2]?.ToString();

                    // A new Minifier is created for each call, so no minifier state carries
                    // between rows or between the script and the style sheet.
                    var minifiedJava = new Microsoft.Ajax.Utilities.Minifier().MinifyJavaScript(java);
                    var minifiedCss = new Microsoft.Ajax.Utilities.Minifier().MinifyStyleSheet(css);

                    var update = new System.Data.SqlClient.SqlCommand(@"Update dbo.tbl_CustomCharts Set MinifyJs = @js, MinifyCss = @css Where Id = @id", conn, t);
                    // The cast to object lets ?? choose between a string and DBNull; a null
                    // minifier result is stored as SQL NULL instead of being sent as a parameter
                    // with no value.
                    update.Parameters.AddWithValue("js", (object)minifiedJava ?? System.DBNull.Value);
                    update.Parameters.AddWithValue("css", (object)minifiedCss ?? System.DBNull.Value);
                    update.Parameters.AddWithValue("id", id);
                    update.ExecuteNonQuery();
                }
                if (reader != null)
                    reader.Close();
            }
        }

        public class version_106 : UpgradeUnit
        {
            /// <summary>
            /// Sets Version to 106 after the base constructor runs; the units below do the same
            /// with their own number.
            /// </summary>
            public version_106() : base() { Version = 106; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // NOT NULL with DEFAULT 0 lets the column be added to a table that already has
                // rows, because SQL Server fills the existing rows with the default.
                new System.Data.SqlClient.SqlCommand(@"alter TABLE [dbo].[tbl_Settings] Add CustomChartVersion bigint not null default 0;", conn, t).ExecuteNonQuery();
            }
        }

        public class version_107 : UpgradeUnit
        {
            public version_107() : base() { Version = 107; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Nullable with no default, so existing data sources get NULL MetaInfo.
                new System.Data.SqlClient.SqlCommand(@"alter TABLE [dbo].[tbl_datasources] Add MetaInfo nvarchar(max);", conn, t).ExecuteNonQuery();
            }
        }

        public class version_108 : UpgradeUnit
        {
            public version_108() : base() { Version = 108; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Resets actions 8 to 11 for object type 1. The DELETE removes them, then the
                // INSERT cross-joins every remaining distinct (RoleId, ObjectId) pair of type 1
                // with the four values 8, 9, 10 and 11. Example: a role holding actions 1 and 2 on
                // object 5 ends with rows for 1, 2, 8, 9, 10 and 11. Because the DELETE runs
                // first, a pair whose only type 1 rows were actions 8 to 11 no longer exists when
                // grouping and gets nothing back.
                new System.Data.SqlClient.SqlCommand(@"DELETE FROM [dbo].[security_PermissionsInRoles]
                            WHERE objectType = 1
                                  AND ACTION IN(8, 9, 10, 11);
                            INSERT INTO [dbo].[security_PermissionsInRoles]
                            ([ObjectType], 
                             [ObjectId], 
                             [Action], 
                             [RoleId]
                            )
                                   SELECT 1, 
                                          [ObjectId], 
                                          a.a, 
                                          [RoleId]
                                   FROM
                                   (
                                       SELECT RoleId, 
                                              ObjectId, 
                                              MAX(ACTION) as m
                                       FROM [dbo].[security_PermissionsInRoles]
                                       WHERE objectType = 1
                                       GROUP BY RoleId, 
                                                ObjectId
                                   ) s, 
                                   (
                                       SELECT 8 AS a
                                       UNION ALL
                                       SELECT 9 AS a
                                       UNION ALL
                                       SELECT 10 AS a
                                       UNION ALL
                                       SELECT 11 AS a
                                   ) a;", conn, t).ExecuteNonQuery();
            }
        }

        public class version_109 : UpgradeUnit
        {
            public version_109() : base() { Version = 109; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Nullable nvarchar(max); version_113 later reads this column back through
                // MainMenu.Detail.Decode.
                new System.Data.SqlClient.SqlCommand(
                    "alter table [dbo].[tbl_MainMenus] add Detail nvarchar(max)"
                        , conn, t).ExecuteNonQuery();
            }
        }

        public class version_110 : UpgradeUnit
        {
            public version_110() : base() { Version = 110; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Adds a Type 15 menu linked to 'dashboards' under the first category with type 1
                // (NULL category if none exists), then two tbl_Messages rows with ObjectType 0,
                // one for Lang 0 and one for Lang 1. The message rows find the new menu again by
                // type and link, so they must follow the menu insert in this batch; top 1 has no
                // ORDER BY, so if several such menus exist the chosen Id is not fixed.
                new System.Data.SqlClient.SqlCommand(
                    @"Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(
                                    (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 1), N'صفحه‌های داشبورد', 'dashboards', 15, null,0,null);
                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=15 and link='dashboards'), 0, N'صفحه‌های داشبورد');
                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=15 and link='dashboards'), 1, N'Dashboards');"
                        , conn, t).ExecuteNonQuery();


                // All these columns are nullable except Active (default 1) and ShowWhenInactive
                // (default 0), which existing rows receive from their defaults; version_121
                // includes every one of them in the text it signs for tbl_Menus.
                new System.Data.SqlClient.SqlCommand(
                    @"ALTER TABLE [dbo].[tbl_Menus] add CreateDate datetime2 NULL;
                        ALTER TABLE [dbo].[tbl_Menus] add UpdateDate datetime2 NULL;
                        ALTER TABLE [dbo].[tbl_Menus] add Purpose nvarchar(4000) NULL;
                        ALTER TABLE [dbo].[tbl_Menus] add BusinessBranch nvarchar(400) NULL;
                        ALTER TABLE [dbo].[tbl_Menus] add BusinessSubBranch nvarchar(400) NULL;
                        ALTER TABLE [dbo].[tbl_Menus] add Analyst int NULL;
                        ALTER TABLE [dbo].[tbl_Menus] add Active bit not null default 1;
                        ALTER TABLE [dbo].[tbl_Menus] add ShowWhenInactive bit not null default 0;"
                        , conn, t).ExecuteNonQuery();

                // A tbl_Versions row is deleted along with its user through the cascading key, and
                // a changed user Id cascades into [user]; [date] defaults to the insert time.
                new System.Data.SqlClient.SqlCommand(
                    @"CREATE TABLE [dbo].tbl_Versions(
                                Id int not null identity(1,1) primary key,
                                Type int not null,
                                ObjectId int not null,
                                Action int not null,
                                [date] datetime2 not null default getdate(),
                                [user] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                                Content nvarchar(max) not null
                            )"
                    , conn, t).ExecuteNonQuery();

                // Both logo columns are nullable varbinary(max), so existing settings rows start
                // with no logo.
                new System.Data.SqlClient.SqlCommand(
                   @"ALTER TABLE [dbo].[tbl_Settings] ADD [Logo] varbinary(max);
                        ALTER TABLE [dbo].[tbl_Settings] ADD [LogoInverse] varbinary(max);"
                        , conn, t).ExecuteNonQuery();
            }
        }

        public class version_111 : UpgradeUnit
        {
            public version_111() : base() { Version = 111; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Every existing main menu gets Parent 0 from the default.
                new System.Data.SqlClient.SqlCommand(
                    @"ALTER TABLE [dbo].[tbl_MainMenus] add Parent int not null default 0;"
                        , conn, t).ExecuteNonQuery();
            }
        }

        public class version_112 : UpgradeUnit
        {
            public version_112() : base() { Version = 112; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Creates two tables of the same shape, each row pairing a MenuId with a user and
                // a time; rows go when their user is deleted. MenuId has no foreign key, so
                // removing a menu leaves these rows in place.
                new System.Data.SqlClient.SqlCommand(
                    @"CREATE TABLE [dbo].tbl_MostRecentMenus(
                                Id int not null identity(1,1) primary key,
                                MenuId int not null,
                                [date] datetime2 not null default getdate(),
                                [userId] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE
                            );

                            CREATE TABLE [dbo].tbl_FavoriteMenus(
                                Id int not null identity(1,1) primary key,
                                MenuId int not null,
                                [date] datetime2 not null default getdate(),
                                [userId] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE
                            );"
                    , conn, t).ExecuteNonQuery();
            }
        }

        public class version_113 : UpgradeUnit
        {
            public version_113() : base() { Version = 113; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Selects Id and Detail of every main menu with Type 2 through
                // BLL.Process.DataSource.Helper.ExecSqlQuery; each picture found is then moved out
                // of Detail into tbl_Files.
                var reader = BLL.Process.DataSource.Helper.ExecSqlQuery("select Id, Detail from dbo.tbl_mainmenus where [Type] = 2");
                // Menus whose Detail has no picture are skipped and their Detail is left as
                // stored.
                while (reader.Read())
                {
                    var id = (int)reader[0];
                    // Decode turns the stored text into an object whose pic holds inline image
                    // text and whose picId holds a file reference; only menus with a non-empty pic
                    // are changed.
                    var detail = MainMenu.Detail.Decode(reader[1]?.ToString());
                    if (!string.IsNullOrEmpty(detail.pic))
                    {
                        // Strips the data URI header before Base64 decoding: the lazy pattern
                        // matches from 'data' up to the first ';base64,', so
                        // 'data:image/png;base64,AAAA' becomes 'AAAA'. Text that is still not
                        // valid Base64 makes FromBase64String throw, which ends the upgrade.
                        var byteStream = System.Convert.FromBase64String(System.Text.RegularExpressions.Regex.Replace(detail.pic, "data.*?;base64,", ""));

                        // OUTPUT INSERTED.ID returns the new file row's identity as the single
                        // value ExecuteScalar reads; the row also gets a fresh NEWID() GUID and
                        // the server's current time.
                        var insertFile = new System.Data.SqlClient.SqlCommand("INSERT INTO tbl_Files(username,FileName, DateTime, Data, GUID) output INSERTED.ID VALUES(@user,@name, GETDATE(), @data, NEWID())", conn, t);
                        insertFile.Parameters.AddWithValue("user", "admin");
                        // The file name carries the menu Id, so menu 12 gives 'main-menu-pic-12'.
                        insertFile.Parameters.AddWithValue("name", "main-menu-pic-" + id);
                        insertFile.Parameters.AddWithValue("data", byteStream);
                        var picId = (int)insertFile.ExecuteScalar();

                        // Clearing pic and setting picId moves the image out of Detail, so the
                        // re-encoded text only references the tbl_Files row.
                        detail.pic = null;
                        detail.picId = picId;

                        // This update runs inside the upgrade transaction, so it is rolled back
                        // together with the file row if a later step fails.
                        var updateMenu = new System.Data.SqlClient.SqlCommand(@"Update dbo.tbl_mainMenus Set Detail = @detail Where Id = @id", conn, t);
                        // A null encoding is stored as an empty string rather than as NULL.
                        updateMenu.Parameters.AddWithValue("detail", detail.Encode() ?? "");
                        updateMenu.Parameters.AddWithValue("id", id);
                        updateMenu.ExecuteNonQuery();
                    }
                }

                // Same pattern as version_110, for a Type 16 'themes' menu under the first
                // category of type 5; the message rows find the menu by type and link, so they
                // follow the menu insert.
                new System.Data.SqlClient.SqlCommand(
                    @"Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(
                                    (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 5), N'مدیریت پوسته‌ها', 'themes', 16, null,0,null);
                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=16 and link='themes'), 0, N'مدیریت پوسته‌ها');
                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=16 and link='themes'), 1, N'Themese');"
                        , conn, t).ExecuteNonQuery();
                // A theme row is removed together with its user through the cascading userId key.
                new System.Data.SqlClient.SqlCommand(
                    @"CREATE TABLE [dbo].tbl_Themes(
                                Id int not null identity(1,1) primary key,
                                Name nvarchar(400),
                                Detail nvarchar(max),
                                [date] datetime2 not null default getdate(),
                                [userId] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE
                            );"
                    , conn, t).ExecuteNonQuery();
            }
        }

        public class version_114 : UpgradeUnit
        {
            public version_114() : base() { Version = 114; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Existing files get Type 0 from the default.
                new System.Data.SqlClient.SqlCommand(
                    @"alter table dbo.tbl_files add [Type] int not null default 0;", conn, t).ExecuteNonQuery();

            }
        }

        public class version_115 : UpgradeUnit
        {
            public version_115() : base() { Version = 115; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Existing menus get showTitleFullscreen 1 and showTitle 0; version_121 reads both
                // when signing tbl_Menus.
                new System.Data.SqlClient.SqlCommand(
                    @"ALTER TABLE [dbo].[tbl_Menus] add showTitleFullscreen bit not null default 1;
                           ALTER TABLE [dbo].[tbl_Menus] add showTitle           bit not null default 0", conn, t).ExecuteNonQuery();

            }
        }

        public class version_116 : UpgradeUnit
        {
            public version_116() : base() { Version = 116; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // FormId, UserId and AlternateSystemUser have no foreign keys; a new row is
                // disabled unless Enable is given, and Url must be supplied.
                new System.Data.SqlClient.SqlCommand(
                    @"
                            CREATE TABLE [dbo].[tbl_PublishForm]  (
                                Id int not null identity(1,1) constraint pk_tbl_PublishForm primary key,
                                FormId int not null,
                                UserId int not null,
                                AlternateSystemUser int,
                                Enable bit NOT NULL DEFAULT 0,
                                Url nvarchar(1000) not null
                            );
", conn, t).ExecuteNonQuery();

            }
        }

        public class version_117 : UpgradeUnit
        {
            public version_117() : base() { Version = 117; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Every existing user gets sessionTime 0; version_121 includes this column in the
                // user sign text.
                new System.Data.SqlClient.SqlCommand(
                    @"ALTER TABLE [dbo].[security_users] ADD sessionTime int not null default 0;", conn, t).ExecuteNonQuery();
            }
        }

        public class version_118 : UpgradeUnit
        {
            public version_118() : base() { Version = 118; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Login history rows go with their user through FK_userId_Users; Date defaults to
                // the insert time, while result, detail and the other fields stay nullable.
                new System.Data.SqlClient.SqlCommand(
                    @"CREATE TABLE [dbo].[tbl_TwoFactorLoginHistory] (
                                Id int not null identity(1,1) primary key,
                                Date datetime2(7) default getdate(),
                                userId int,
                                result bit,
                                UserAgent nvarchar(4000),
                                detail nvarchar(max),
                                IP nvarchar(32),

                                CONSTRAINT FK_userId_Users FOREIGN KEY (UserId) REFERENCES dbo.security_users (Id) ON DELETE CASCADE
                            );", conn, t).ExecuteNonQuery();
            }
        }

        public class version_119 : UpgradeUnit
        {
            public version_119() : base() { Version = 119; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Date and LastSyncDate both default to the insert time when neither is supplied.
                new System.Data.SqlClient.SqlCommand(
                    @"CREATE TABLE [dbo].[tbl_DataCompare] (
                                Id int not null identity(1,1) primary key,
                                Date datetime2(7) default getdate(),
                                LastSyncDate datetime2(7) default getdate(),
                                detail nvarchar(max)
                            );", conn, t).ExecuteNonQuery();
            }
        }

        public class version_120 : UpgradeUnit
        {
            public version_120() : base() { Version = 120; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Rows cascade away with their user; the constraint name differs from the one in
                // version_118 because constraint names must be unique within a schema.
                new System.Data.SqlClient.SqlCommand(
                    @"CREATE TABLE [dbo].[tbl_ResetPassword] (
                                Id int not null identity(1,1) primary key,
                                Date datetime2(7) default getdate(),
                                Password nvarchar(400),
                                UserId int,

                                CONSTRAINT FK_userId_tbl_ResetPassword FOREIGN KEY (UserId) REFERENCES dbo.security_users (Id) ON DELETE CASCADE
                            );", conn, t).ExecuteNonQuery();
            }
        }

        public class version_121 : UpgradeUnit
        {
            public version_121() : base() { Version = 121; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Each ALTER sits inside an IF NOT EXISTS check on sys.columns, so a column
                // already present is skipped instead of making the ALTER fail; the five checks run
                // as separate commands within the transaction.
                new System.Data.SqlClient.SqlCommand(
                    @"IF NOT EXISTS (SELECT * FROM   sys.columns  WHERE  object_id = OBJECT_ID(N'[dbo].[security_Users]') AND name = 'ExpireTime')
                            BEGIN
                            alter table [dbo].[security_Users] add ExpireTime datetime2 
                            END", conn, t).ExecuteNonQuery();
                new System.Data.SqlClient.SqlCommand(
                    @"IF NOT EXISTS (SELECT * FROM   sys.columns  WHERE  object_id = OBJECT_ID(N'[dbo].[security_Users]') AND name = 'Type')
                            BEGIN
                            alter table [dbo].[security_Users] add [Type] int not null default 0 
                            END", conn, t).ExecuteNonQuery();
                new System.Data.SqlClient.SqlCommand(
                   @"IF NOT EXISTS (SELECT * FROM   sys.columns  WHERE  object_id = OBJECT_ID(N'[dbo].[tbl_MenuCategories]') AND name = 'Owner')
                            BEGIN
                            alter table [dbo].[tbl_MenuCategories] add [Owner] int  
                            END", conn, t).ExecuteNonQuery();
                new System.Data.SqlClient.SqlCommand(
                    @"IF NOT EXISTS (SELECT * FROM   sys.columns  WHERE  object_id = OBJECT_ID(N'[dbo].[tbl_Settings]') AND name = 'Language')
                            BEGIN
                            alter table [dbo].[tbl_Settings] add [Language] int not null default 0  
                            END", conn, t).ExecuteNonQuery();
                // The default text applies only to rows inserted later, because the column is
                // nullable and the ALTER has no WITH VALUES; existing settings rows keep NULL
                // Brand.
                new System.Data.SqlClient.SqlCommand(
                   @"IF NOT EXISTS (SELECT * FROM   sys.columns  WHERE  object_id = OBJECT_ID(N'[dbo].[tbl_Settings]') AND name = 'Brand')
                            BEGIN
                            alter table [dbo].[tbl_Settings] add [Brand] nvarchar(400) default N'داشبورد مدیریتی صدف'  
                            END", conn, t).ExecuteNonQuery();

                // Signs every row of seven tables now that their columns exist. Each SELECT puts
                // Id first, since updateSign reads the row key from column 0, and renders bit
                // columns through CASE as 'True' or 'False'; a NULL bit fails the = 0 test and
                // falls into ELSE, so it reads as 'True'.
                updateSign(conn, t, "[dbo].[security_Users]", @"select Id, [Username],[Password],[PAsswordSalt],[FirstName],[LastName],[Mobile],[Email],[Detail],case when [IsApproved] = 0 then 'False'else 'True'end,[Properties],[ExpireTime]
                                                                 ,[Type],case when [ForceChangePass] = 0 then 'False'else 'True'end,case when [PasswordPolicy] = 0 then 'False'else 'True'end,[State], [sessionTime] FROM [dbo].[security_Users]");

                updateSign(conn, t, "[dbo].[security_Roles]", @"select Id, [RoleName],[ParentRole],[Detail],[Type],case when [NeedMultiFactorAuthentication] = 0 then 'False'else 'True'end, [MultiFactorAuthenticationType] FROM [dbo].[security_Roles]");

                updateSign(conn, t, "[dbo].[tbl_Charts]", @"select Id, [Type],[Name],[Measurs],[SeriesLevel],[Kpis],[Hierarchies],[Provisions],[CubeName],[Detail],[Description]
                                    ,[UserId],[LastModifiedTime],[Uniquename],[OwnerUser],[PackageId],case when [Trash] = 0 then 'False'else 'True'end,[Version],[LastVersionChartId],case when [IsCustom] = 0 then 'False'else 'True'end FROM [dbo].[tbl_Charts]");

                updateSign(conn, t, "[dbo].[tbl_DataSources]", @"select Id, [Name], [Type], [AutoReresh], [LastRefresh], [Detail], [TableName], [Schema], [UniqueId], [PackageId], 
                                     case when [Trash] = 0 then 'False'else 'True'end, [Owner], [Schedule], [SystemType], [Version], [MetaInfo] FROM [dbo].[tbl_DataSources]");

                // Unlike the other tables, Publish maps 0 to 'False', 1 to 'True' and anything
                // else, including NULL, to an empty string.
                updateSign(conn, t, "[dbo].[tbl_Forms]", @"select Id, [Name], [Detail], [TableName], [CreateDate], [EditedDate], [Owner], [Edited], [UrlName],case when [Publish] = 0 then 'False' when [Publish] = 1 then 'True' else '' end, [ColumnNameMap] FROM [dbo].[tbl_Forms]");

                // Column order fixes the order in which values are concatenated into the signed
                // text, so reordering this list changes every tbl_Menus sign.
                updateSign(conn, t, "[dbo].[tbl_Menus]", @"select Id, [MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]
                                                    ,[CreateDate], [UpdateDate], [Purpose], [BusinessBranch], [BusinessSubBranch], [Analyst],
                                                     case when [Active] = 0 then 'False'else 'True'end,
                                                     case when [ShowWhenInactive] = 0 then 'False'else 'True'end,
                                                     case when [showTitleFullscreen] = 0 then 'False'else 'True'end,
                                                     case when [showTitle] = 0 then 'False'else 'True'end
                                                    FROM [dbo].[tbl_Menus]");

                updateSign(conn, t, "[dbo].[tbl_MenuCategories]", @"select Id, [MainMenuId],[Name],[Type],[Order],[Owner] FROM [dbo].[tbl_MenuCategories]");
            }

            /// <summary>
            /// Runs sql and, for each row, joins the string form of every selected column, Id
            /// included, in select order with no separator. It computes a sign over that text with
            /// BLL.Security.Integrity.Instance.CalcSign and writes it to that row's Sign column in
            /// table. Example: a row (7, 'abc', NULL, 'True') gives the text '7abcTrue'. The target
            /// table needs a Sign column and an Id matching column 0 of the query.
            /// </summary>
            public static void updateSign(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t, string table, string sql)
            {
                var reader = new System.Data.SqlClient.SqlCommand(sql, conn, t).ExecuteReader();
                while (reader != null && reader.Read())
                {
                    var query = "";
                    // Column 0 must be the row key; Convert.ToInt32 accepts whatever numeric type
                    // the Id column returns.
                    var id = System.Convert.ToInt32(reader[0]);
                    var signFields = "";
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        // A NULL column arrives as DBNull, whose ToString is an empty string, so
                        // it adds nothing to the text.
                        signFields += reader[i].ToString();
                    }

                    // id is an int, so only digits are formatted into the text; {1} is the
                    // caller's table name exactly as passed.
                    query = string.Format(@"Update {1} Set Sign = @p Where Id = {0}", id, table);

                    var sign = BLL.Security.Integrity.Instance.CalcSign(signFields);
                    var signParam = new System.Data.SqlClient.SqlParameter("@p", System.Data.SqlDbType.Binary) { Value = sign };
                    // A null sign is sent as DBNull, so the UPDATE stores SQL NULL instead of
                    // failing on a parameter with no value.
                    if (sign == null)
                        signParam = new System.Data.SqlClient.SqlParameter("@p", System.Data.SqlDbType.Binary) { Value = System.DBNull.Value };
                    var command = new System.Data.SqlClient.SqlCommand(query, conn, t);
                    command.Parameters.Add(signParam);
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (System.Exception ex)
                    {
                        // The failing UPDATE text is logged before the exception is rethrown, so
                        // the upgrade still aborts.
                        Debugger.LogString(query);
                        throw ex;
                    }
                }
                if (reader != null)
                    reader.Close();
            }
        }

        public class version_139 : UpgradeUnit
        {
            public version_139() : base() { Version = 139; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // CreateDate and EditDate are nullable with a getdate() default, so existing users
                // keep NULL and only rows inserted later get the time.
                new System.Data.SqlClient.SqlCommand(
                    @"ALTER TABLE [dbo].[tbl_Datasources] ADD FormDetail nvarchar(max);
                            ALTER TABLE [dbo].[security_users] ADD CreateDate datetime2 default getdate();
                            ALTER TABLE [dbo].[security_users] ADD EditDate datetime2 default getdate();", conn, t).ExecuteNonQuery();
            }
        }

        public class version_140 : UpgradeUnit
        {
            public version_140() : base() { Version = 140; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Nullable, so existing cache rows have no ChartId.
                new System.Data.SqlClient.SqlCommand(
                    @"ALTER TABLE [dbo].[tbl_Cache] ADD ChartId int;", conn, t).ExecuteNonQuery();
            }
        }

        public class version_141 : UpgradeUnit
        {
            public version_141() : base() { Version = 141; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Replaces the composite index with one index per column; DROP INDEX fails if the
                // old index does not exist, which aborts this step.
                new System.Data.SqlClient.SqlCommand(
                    @"DROP INDEX  [DatasourceId-CacheId-INDEX] ON [dbo].[tbl_Cache_Datasource]
                            CREATE INDEX [DatasourceId-INDEX] ON [dbo].[tbl_Cache_Datasource](DatasourceId);
                            CREATE INDEX [CacheId-INDEX] ON [dbo].[tbl_Cache_Datasource](CacheId);", conn, t).ExecuteNonQuery();
            }
        }

        public class version_142 : UpgradeUnit
        {
            public version_142() : base() { Version = 142; }

            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // All the new columns are nullable without defaults, so existing main menus,
                // categories and data sources get NULL owners, users and dates.
                new System.Data.SqlClient.SqlCommand(
                    @"alter table [dbo].[tbl_MainMenus] add Owner int;
                            alter table [dbo].[tbl_MainMenus] add UpdateUser int;
                            alter table [dbo].[tbl_MainMenus] add CreateDate Datetime2;
                            alter table [dbo].[tbl_MainMenus] add UpdateDate Datetime2;

                            alter table [dbo].[tbl_MenuCategories] add UpdateUser int;
                            alter table [dbo].[tbl_MenuCategories] add CreateDate Datetime2;
                            alter table [dbo].[tbl_MenuCategories] add UpdateDate Datetime2;

                            alter table [dbo].[tbl_DataSources] add UpdateUser int;
                            alter table [dbo].[tbl_DataSources] add CreateDate Datetime2;
                            alter table [dbo].[tbl_DataSources] add UpdateDate Datetime2;
                            ", conn, t).ExecuteNonQuery();
            }
        }

        public class version_143 : UpgradeUnit
        {
            public version_143() : base() { Version = 143; }
            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Existing relations become active through the default of 1.
                new System.Data.SqlClient.SqlCommand(
                    @"alter TABLE [dbo].[tbl_DatasourceInterRelation] add IsActive bit not null default 1;", conn, t).ExecuteNonQuery();
            }
        }

        public class version_144 : UpgradeUnit
        {
            public version_144() : base() { Version = 144; }
            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Existing users get AccessType 0 from the default.
                new System.Data.SqlClient.SqlCommand(
                    @"ALTER TABLE [dbo].[security_users] ADD AccessType int not null default 0;", conn, t).ExecuteNonQuery();
            }
        }

        public class version_145 : UpgradeUnit
        {
            public version_145() : base() { Version = 145; }
            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Tables are created in dependency order: kpi_Kpi_Area follows kpi_Kpis and
                // kpi_Areas, and kpi_Kpi_Dimention follows kpi_Kpis and kpi_Dimentions, because
                // each foreign key needs its parent table to exist. Owner cascades from
                // security_users while EditUser uses NO ACTION; a second cascading key to
                // security_users in the same table would be rejected by SQL Server as multiple
                // cascade paths. Deleting a KPI removes its area links, dimension links and
                // values, while deleting an area or dimension still linked to a KPI fails.
                new System.Data.SqlClient.SqlCommand(
                    @"Create TABLE [dbo].[kpi_Areas] (
                             Id int not null identity(1,1) primary key,
                             Name nvarchar(1000),
                             [Desc] nvarchar(4000),
                             CreateDate datetime2,
                             EditDate datetime2,
                             rowOrder int not null default 0,
                             [Owner] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                             [EditUser] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE  NO ACTION ON UPDATE  NO ACTION
                            );

                            Create TABLE [dbo].[kpi_Kpis] (
                             Id int not null identity(1,1) primary key,
                             Parent int not null default 0,
                             rowOrder int not null default 0,
                             Name nvarchar(1000),
                             [Desc] nvarchar(4000),
                             Period int,
                             Start datetime2,
                             [End] datetime2,
                             CreateDate datetime2,
                             EditDate datetime2,
                             [Owner] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                             [EditUser] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE  NO ACTION ON UPDATE  NO ACTION,
                             Detail nvarchar(max)
                            );

                            Create TABLE [dbo].[kpi_Kpi_Area] (
                             Id int not null identity(1,1) primary key,
                             [kpiId] int FOREIGN KEY REFERENCES dbo.kpi_Kpis(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                             [AreaId] int FOREIGN KEY REFERENCES dbo.kpi_Areas(Id) ON DELETE  NO ACTION ON UPDATE  NO ACTION
                            );

                            Create TABLE [dbo].[kpi_Values] (
			                    Id int not null identity(1,1) primary key,
			                    [kpiId] int FOREIGN KEY REFERENCES dbo.kpi_Kpis(Id) ON DELETE CASCADE ON UPDATE CASCADE,
			                    [Value] decimal(32,6),
			                    [Target] decimal(32,6),
			                    [Status] decimal(32,6),
			                    [Min] decimal(32,6),
			                    [Max] decimal(32,6),
			                    [ValueString]nvarchar(4000),
			                    [Date] date ,
			                    [Time] time ,
			                    [PersianDate] nvarchar(30)
		                    );

		                    Create TABLE [dbo].[kpi_Dimentions] (
			                    Id int not null identity(1,1) primary key,
			                    [Name] nvarchar(4000),
			                    [Desc] nvarchar(4000),
                                CreateDate datetime2,
                                EditDate datetime2,
                                [Owner] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                                [EditUser] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE  NO ACTION ON UPDATE  NO ACTION
		                    );

		                    Create TABLE [dbo].[kpi_Kpi_Dimention] (
                                Id int not null identity(1,1) primary key,
                                [kpiId] int FOREIGN KEY REFERENCES dbo.kpi_Kpis(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                                [DimentionId] int FOREIGN KEY REFERENCES dbo.kpi_Dimentions(Id) ON DELETE  NO ACTION ON UPDATE  NO ACTION,
                            );


", conn, t).ExecuteNonQuery();
            }
        }

        public class version_146 : UpgradeUnit
        {
            public version_146() : base() { Version = 146; }
            public override void upgrade(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlTransaction t)
            {
                // Existing calculated columns get ColumnType 0 and existing relations get
                // Direction 0 from the defaults.
                new System.Data.SqlClient.SqlCommand(
                    @"ALTER TABLE [dbo].[tbl_OlapCalculatedColumn] ADD ColumnType int not null default 0;
                            ALTER TABLE [dbo].[tbl_DatasourceInterRelation] add Direction int not null default 0;", conn, t).ExecuteNonQuery();
            }
        }

    public partial class version_147 : UpgradeUnit
    {
        public version_147() : base() { Version = 147; }
    }
}
}
