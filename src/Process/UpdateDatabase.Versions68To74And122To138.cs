/*
 * A chain of database upgrade steps: each one is an UpgradeUnit that carries a schema version
 * number and an upgrade method that changes tables, columns, constraints or stored rows through
 * the given connection and transaction. Most steps run one fixed SQL batch inside that
 * transaction. Versions 68, 70 and 71 read rows through DataSource.Helper and then rewrite schema
 * XML or column types one row at a time, and version 69 opens a connection of its own. Later steps
 * depend on tables that earlier ones create: 131 alters the table from 124, 132 inserts into the
 * table from 127, and 71 redefines the columns that 70 set. They must therefore run in ascending
 * version order.
 */
using BLL.Forms;
using BLL.Process;
using EDMs;
using Jint;
using LumenWorks.Framework.IO.Csv;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Web;
using System.Web.Util;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {


        /// <summary>
        /// Base type for one upgrade step: a version number paired with the work that brings the
        /// database to that version.
        /// </summary>
        public abstract class UpgradeUnit
        {
            /// <summary>
            /// The schema version a step upgrades to; the version_N classes set it in their
            /// constructors.
            /// </summary>
            public int Version { get; set; }

            /// <summary>
            /// Runs the step's changes. Every SqlCommand built on conn must also be given t,
            /// because SqlClient refuses to run a command on a connection with a pending local
            /// transaction unless that transaction is attached.
            /// </summary>
            public abstract void upgrade(SqlConnection conn, SqlTransaction t);
        }

        public partial class AppVersion_1 : UpgradeUnit
        {
            /// <summary>
            /// Creates a sample form from a fixed JSON definition. The conn and t arguments are not
            /// passed on; the save goes through SaveForm. Version is not set in this class, so it
            /// keeps its default of 0.
            /// </summary>
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // Serialized form model: one page holding three controls (types 0, 2 and 4), with
                // field names that run up to maxFieldNumber 3.
                var template = @"{""pages"":[{""name"":""صفحه 1"",""type"":0,""controls"":[{""_submissionCalcType"":null,""label"":""متن کوتاه"",""type"":0,""name"":""field - 1"",""columnName"":""field - 1"",""columnClass"":""four"",""value"":null,""hasDefault"":false,""defaultValue"":null,""format"":null,""prefix"":null,""postfix"":null,""validations"":null,""dropdown"":null,""formLookup"":null,""tableLookup"":null,""multiRowForm"":null,""attachment"":null,""button"":null,""calculate"":null,""filters"":null,""accessControlEdit"":false,""accessControlView"":false,""accessControlEditRoles"":[],""accessControlViewRoles"":[],""canEdit"":true,""canView"":true,""hidden"":false,""errorMessag"":null,""description"":null,""useFilter"":false,""rowId"":0},{""_submissionCalcType"":null,""label"":""عدد"",""type"":2,""name"":""field - 2"",""columnName"":""field - 2"",""columnClass"":""four"",""value"":null,""hasDefault"":false,""defaultValue"":null,""format"":"",.0f"",""prefix"":null,""postfix"":null,""validations"":{""isRequire"":false,""enforceUnique"":false,""checkLen"":false,""minLen"":0,""maxLen"":0,""checkNumber"":false,""minNumber"":0,""maxNumber"":0,""autoIncrement"":false,""autoIncrementSeed"":1,""regexValidation"":false,""regex"":null},""dropdown"":null,""formLookup"":null,""tableLookup"":null,""multiRowForm"":null,""attachment"":null,""button"":null,""calculate"":null,""filters"":null,""accessControlEdit"":false,""accessControlView"":false,""accessControlEditRoles"":[],""accessControlViewRoles"":[],""canEdit"":true,""canView"":true,""hidden"":false,""errorMessag"":null,""description"":null,""useFilter"":false,""rowId"":0},{""_submissionCalcType"":null,""label"":""چند گزینه‌ای"",""type"":4,""name"":""field - 3"",""columnName"":""field - 3"",""columnClass"":""four"",""value"":null,""hasDefault"":false,""defaultValue"":null,""format"":"""",""prefix"":null,""postfix"":null,""validations"":null,""dropdown"":{""items"":[{""label"":""dgdgdfg"",""value"":""dgdgdfg"",""id"":0},{""label"":""hjghj"",""value"":""hjghj"",""id"":0},{""label"":""ghj"",""value"":""ghj"",""id"":0},{""label"":""p"",""value"":""p"",""id"":0}],""listValue"":null,""multiSelectDropdown"":true,""useRemoteData"":false,""remoteDatasource"":null,""remoteColumnKey"":null,""remoteColumnLabel"":null,""preventRelation"":false,""isUser"":false},""formLookup"":null,""tableLookup"":{""id"":0,""type"":null,""lookupField"":null,""resultField"":null,""controlName"":null},""multiRowForm"":{""form"":0,""columns"":0,""controlSize"":"""",""separator"":false,""rows"":null,""deletedIds"":null,""addKeyText"":null},""attachment"":null,""button"":{""colorClass"":null,""size"":"""",""tasks"":null},""calculate"":null,""filters"":[{""type"":2,""staticValue"":null,""control"":null,""sourceField"":null,""controlValue"":null}],""accessControlEdit"":false,""accessControlView"":false,""accessControlEditRoles"":[],""accessControlViewRoles"":[],""canEdit"":true,""canView"":true,""hidden"":false,""errorMessag"":null,""description"":null,""useFilter"":false,""rowId"":0}],""rowValidation"":{""uniqueMultiField"":false,""uniques"":[]},""errorMessag"":null,""size"":""tiny""}],""name"":""فرم جدید"",""filters"":null,""showSubmitedInfo"":true,""triggers"":[],""maxFieldNumber"":3}";
                // Deserializing into BLL.Forms.Model means the JSON property names must match that
                // model's members for the values to be picked up.
                var form = JsonConvert.DeserializeObject<BLL.Forms.Model>(template);
                // Saved with id 0 and a fixed route info, whose username and path are recorded for
                // this save.
                BLL.Forms.Tables.SaveForm(0, form, new Log.LogManager.RouteInfo { username = "admin", path = "update" }, 0);
            }
        }

        /// <summary>
        /// Makes MainMenuId in tbl_MenuCategories optional and, when the foreign key to
        /// tbl_MainMenus exists, rebuilds it so that deleting a main menu clears the reference
        /// instead of being blocked.
        /// </summary>
        public class version_138 : UpgradeUnit
        {
            public version_138()
            {
                Version = 138;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The column has to become NULL-able before the constraint is re-added, because ON
                // DELETE SET NULL can only be declared on a nullable column. If
                // FK_tMenuCategory_tMainMenu does not exist, the IF block is skipped and only the
                // nullability change is applied.
                new SqlCommand(
                    @"ALTER TABLE [dbo].[tbl_MenuCategories] ALTER COLUMN [MainMenuId] INT NULL;
                            IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE TABLE_NAME='tbl_menucategories' and CONSTRAINT_NAME = 'FK_tMenuCategory_tMainMenu')
                            BEGIN
                            ALTER TABLE dbo.tbl_MenuCategories DROP CONSTRAINT FK_tMenuCategory_tMainMenu;
                            ALTER TABLE dbo.tbl_MenuCategories ADD CONSTRAINT
	                            FK_tMenuCategory_tMainMenu FOREIGN KEY(MainMenuId) 
	                            REFERENCES dbo.tbl_MainMenus(Id) 
	                            ON UPDATE  NO ACTION 
	                            ON DELETE  SET NULL ;
                            END"
                    , conn, t).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds a nullable Url column of up to 4000 characters to tbl_Logs.
        /// </summary>
        public class version_137 : UpgradeUnit
        {
            public version_137()
            {
                Version = 137;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The plain ALTER has no existence check, so running this batch on a table that
                // already has Url fails, and the error surfaces from ExecuteNonQuery.
                new SqlCommand(
                    @"
                            alter table dbo.[tbl_Logs] add Url nvarchar(4000) ;
                           "
                    , conn, t).ExecuteNonQuery();

            }
        }

        /// <summary>
        /// Adds edit and insert audit columns and a Type column to tbl_CustomCharts.
        /// </summary>
        public class version_136 : UpgradeUnit
        {
            public version_136()
            {
                Version = 136;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The date and user columns are nullable, so existing rows get NULL. Type is NOT
                // NULL with DEFAULT 0, so every existing chart is filled with 0 when the column is
                // added.
                new SqlCommand(
                    @"
                            alter table dbo.[tbl_CustomCharts] add EditDate datetime2 null;
                            alter table dbo.[tbl_CustomCharts] add InsertDate datetime2 null;
                            alter table dbo.[tbl_CustomCharts] add EditUser int;
                            alter table dbo.[tbl_CustomCharts] add InsertUser int;
                            alter table dbo.[tbl_CustomCharts] add Type int not null default 0;
                           "
                    , conn, t).ExecuteNonQuery();

            }
        }

        /// <summary>
        /// Adds API export settings to tbl_Charts.
        /// </summary>
        public class version_135 : UpgradeUnit
        {
            public version_135()
            {
                Version = 135;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // ExportApi starts at 0 for existing charts. ApiKey is NOT NULL with a newid()
                // default, so existing rows are filled from newid() as the column is added, and
                // new rows get a fresh GUID unless one is supplied.
                new SqlCommand(
                    @"alter table dbo.[tbl_Charts] add ExportApi bit not null default 0;
                            alter table dbo.[tbl_Charts] add ApiKey UNIQUEIDENTIFIER not null default newid();"
                    , conn, t).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds an AppVersion column to tbl_version, with 0 for every existing row.
        /// </summary>
        public class version_134 : UpgradeUnit
        {
            public version_134()
            {
                Version = 134;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // Because of NOT NULL DEFAULT 0, the column can be added to a table that already
                // has rows; without the default SQL Server rejects the ALTER.
                new SqlCommand("alter table tbl_version add AppVersion int not null default 0", conn, t).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds a UsernameEdit column to every forms_data table, then adds ObjectSubId to
        /// tbl_versions.
        /// </summary>
        public class version_133 : UpgradeUnit
        {
            public version_133()
            {
                Version = 133;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The inner SELECT builds one ALTER statement per matching table, and FOR XML
                // PATH('') joins them into a single string that EXECUTE runs as one dynamic batch.
                // For example, tables forms_data1 and forms_data2 give two ALTER statements back
                // to back. In LIKE the underscore matches any single character, so the pattern
                // also matches names such as formsXdata.
                new SqlCommand(@"DECLARE @q NVARCHAR(MAX);
                            SELECT @q =
                            (
                                SELECT 'ALTER TABLE ' + TABLE_SCHEMA + '.[' + TABLE_NAME + '] add UsernameEdit nvarchar(255); '
                                FROM INFORMATION_SCHEMA.TABLES
                                WHERE TABLE_NAME LIKE 'forms_data%' FOR XML PATH('')
                            );
                            EXECUTE (@q);
                            ALTER TABLE dbo.tbl_versions ADD ObjectSubId int not null default 0;"
                ,conn,t).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Registers a menu item for managing user variables, links it to the menu category of type
        /// 2, and adds its captions for languages 0 and 1.
        /// </summary>
        public class version_132 : UpgradeUnit
        {
            public version_132()
            {
                Version = 132;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // Statement order matters: the tbl_Menus row must be inserted first, because the
                // three later inserts find it through the subquery on type 18 and link
                // 'userVariables'. TOP 1 takes one row when several match. If no category of type
                // 2 exists, the subquery yields NULL and the insert into tbl_Menu_MenuCategory
                // fails on its NOT NULL column.
                new SqlCommand(
                    @"Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(0, N'مدیریت متغیرهای کاربری', 'userVariables', 18, null,0,null);
                            Insert Into [dbo].[tbl_Menu_MenuCategory] (MenuId, [MenuCategoryId], [Order]) values(((select top 1 Id from [dbo].[tbl_Menus] where [type]=18 and link='userVariables')), (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 2), 0);
                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=18 and link='userVariables'), 0, N'مدیریت متغیرهای کاربری');
                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=18 and link='userVariables'), 1, N'User Variables');
                            ",
                    conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Adds FormulaType to calculated OLAP columns; existing rows get 0.
        /// </summary>
        public class version_131 : UpgradeUnit
        {
            public version_131()
            {
                Version = 131;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // tbl_OlapCalculatedColumn is created by version_124, so this step needs that step
                // to have run first.
                new SqlCommand(@"ALTER TABLE [dbo].[tbl_OlapCalculatedColumn] ADD FormulaType int not null default 0;",conn,t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Adds SystemType to tbl_Forms and sets it to 0 on every row.
        /// </summary>
        public class version_130 : UpgradeUnit
        {
            public version_130()
            {
                Version = 130;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The two statements run as separate commands: SQL Server compiles a whole batch
                // before running it, so an UPDATE in the same batch as the ADD would fail because
                // the column does not exist yet.
                new SqlCommand(@"ALTER TABLE [dbo].[tbl_Forms] ADD SystemType int not null default 0;",conn,t).ExecuteNonQuery();
                // Sets every form row, including any added between the two commands within this
                // transaction, to SystemType 0.
                new SqlCommand(@"update [dbo].[tbl_Forms] set SystemType = 0;",conn,t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Creates tbl_OlapCalculatedTables and moves data sources of system type 4 to system type
        /// 6, except the one named 'logs'.
        /// </summary>
        public class version_129 : UpgradeUnit
        {
            public version_129()
            {
                Version = 129;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // Both foreign keys cascade, so deleting a data source or a user removes that
                // one's calculated tables. Because the UPDATE uses <>, rows whose name is NULL
                // fail the comparison and keep systemType 4, just as 'logs' does.
                new SqlCommand(@"CREATE TABLE [dbo].[tbl_OlapCalculatedTables] (
                             Id int not null identity(1,1) primary key,
                             [DatasourceId] bigint FOREIGN KEY REFERENCES dbo.tbl_datasources(Id) ON DELETE CASCADE ON UPDATE CASCADE, 
                             [Owner] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE, 
                             [Date] datetime2, 
                             Name nvarchar(1000),
                             Formula nvarchar(1000)
                            );

                            update dbo.tbl_datasources set systemType = 6 where systemType=4 and name <>'logs';
                            ",conn,t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Adds ModelType to tbl_Datasources, with 0 for existing rows.
        /// </summary>
        public class version_128 : UpgradeUnit
        {
            public version_128()
            {
                this.Version = 128;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand(@"alter TABLE [dbo].[tbl_Datasources] Add ModelType int not null default 0", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Replaces the single category column of menus with a many-to-many link table and copies
        /// each menu's current category into it.
        /// </summary>
        public class version_127 : UpgradeUnit
        {
            public version_127()
            {
                this.Version = 127;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // Looks up the foreign keys recorded for tbl_menus, so that the next call can
                // remove them before the link table is built.
                var forgKey = DataCompare.ComparerUtils.getForiegnKey("tbl_menus", conn, t);
                DataCompare.ComparerUtils.deleteForeigKeys("tbl_menus", "dbo", forgKey, conn, t);
                // The copy keeps each menu's Order as its order inside its category. Every
                // menuCategoryId copied has to exist in tbl_MenuCategories, because the new
                // MenuCategoryId column is NOT NULL and has a foreign key. Because both foreign
                // keys cascade, deleting a menu or a category also removes its link rows.
                new SqlCommand(
                    @"CREATE TABLE [dbo].[tbl_Menu_MenuCategory] (
                             Id int not null identity(1,1) primary key,
                             [Order] INT not null, 
                             [MenuId] INT not null FOREIGN KEY REFERENCES dbo.tbl_menus(Id) ON DELETE CASCADE ON UPDATE CASCADE, 
                             [MenuCategoryId] INT not null FOREIGN KEY REFERENCES dbo.tbl_MenuCategories(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                             --CONSTRAINT PK_key PRIMARY KEY (MenuId,MenuCategoryId)
                            );
                            INSERT INTO [tbl_Menu_MenuCategory] (MenuId, MenuCategoryId, [order]) 
							select Id, menuCategoryId, [order] from tbl_Menus;", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Creates tbl_AppsLayout, which stores a layout text under an optional parent id.
        /// </summary>
        public class version_126 : UpgradeUnit
        {
            public version_126()
            {
                this.Version = 126;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // parent has no foreign key, so any integer or NULL is accepted.
                new SqlCommand(
                    @"
                            CREATE TABLE [dbo].[tbl_AppsLayout] (
                                Id int not null identity(1,1) primary key,
                                parent int,
                                layout nvarchar(max)
								);
", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Adds an Organization column to users, creates tables for login page logos and custom
        /// chart categories, and links custom charts to a category.
        /// </summary>
        public class version_125 : UpgradeUnit
        {
            public version_125()
            {
                this.Version = 125;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // tbl_CustomChartsCategories must be created before the ALTER that references it.
                // This is why the ALTER comes last in the batch. Because of ON DELETE CASCADE,
                // deleting a category deletes its charts. Deleting a user likewise deletes their
                // logo rows.
                new SqlCommand(
                    @"ALTER TABLE [dbo].[security_users] add Organization nvarchar(1000) ;

                            CREATE TABLE [dbo].[tbl_LoginPageLogo] (
                                Id int not null identity(1,1) primary key,
                                Url nvarchar(1000),
                                Description nvarchar(4000),
                                [date] datetime2 not null default getdate(),
                                [userId] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                                LogoId int
								);

                            CREATE TABLE [dbo].[tbl_CustomChartsCategories] (
                                Id int not null identity(1,1) primary key,
                                Name nvarchar(1000),
                                [date] datetime2 not null default getdate()
								);
                            
                            ALTER TABLE [dbo].[tbl_CustomCharts] add CategoryId int FOREIGN KEY REFERENCES dbo.tbl_CustomChartsCategories(Id) ON DELETE CASCADE ON UPDATE CASCADE;
", conn, t).ExecuteNonQuery();

            }
        }
        /// <summary>
        /// Creates tbl_OlapCalculatedColumn, which holds named formulas tied to a data source.
        /// </summary>
        public class version_124 : UpgradeUnit
        {
            public version_124()
            {
                this.Version = 124;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {

                // DatasourceId is NOT NULL and cascades on delete, so every calculated column
                // belongs to exactly one data source and is removed along with it.
                new SqlCommand(
                    @"CREATE TABLE [dbo].[tbl_OlapCalculatedColumn] (
                                Id int not null identity(1,1) primary key,
                                DatasourceId bigint not null,
                                Name nvarchar(1000),
                                DataType int,
                                Formula nvarchar(max),
                                CONSTRAINT tbl_OlapCalculatedColumn_FK FOREIGN KEY (DatasourceId) REFERENCES dbo.tbl_Datasources (Id) ON DELETE CASCADE
								);", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Adds Cardinality to data source relations; existing relations get 0.
        /// </summary>
        public class version_123 : UpgradeUnit
        {
            public version_123()
            {
                this.Version = 123;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // NOT NULL DEFAULT 0 fills the existing rows, so the ALTER succeeds on a table
                // that already holds data.
                new SqlCommand(@"alter TABLE [dbo].[tbl_DatasourceInterRelation] add Cardinality int not null default 0;", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Creates the notification-event tables, registers their menu entry and captions, and adds
        /// Color to tbl_Notifications.
        /// </summary>
        public class version_122 : UpgradeUnit
        {
            public version_122()
            {
                this.Version = 122;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // tbl_NotificationEvents is created first because the four child tables reference
                // it. Each child table's composite primary key stops the same event type, alert
                // type, role or user from being attached twice to one event, and every child row
                // cascades away with its event. The menu row has to be inserted before the two
                // message inserts, which find it by type 17 and link 'eventNotifications'.
                new SqlCommand(
                    @"CREATE TABLE [dbo].[tbl_NotificationEvents] (
                                Id int not null identity(1,1) primary key,
                                Date datetime2(7) default getdate(),
                                ObjectId int not null,
                                color nvarchar(10),
                                ObjectType int not null,
								Detail nvarchar(max)
								);

							CREATE TABLE [dbo].[tbl_NotificationEvents_EventsTypes] (
                                NotificationEventId int not null,
                                EventType int not null,
								CONSTRAINT PK_tbl_NotificationEvents_EventsTypes PRIMARY KEY (NotificationEventId,EventType),
                                CONSTRAINT NotificationEvents_FK4 FOREIGN KEY (NotificationEventId) REFERENCES dbo.tbl_NotificationEvents (Id) ON DELETE CASCADE                            );
							
							CREATE TABLE [dbo].[tbl_NotificationEvents_AlertTypes] (
                                NotificationEventId int not null,
                                AlertType int not null,
								CONSTRAINT PK_tbl_NotificationEvents_AlertTypes PRIMARY KEY (NotificationEventId,AlertType),
                                CONSTRAINT NotificationEvents_FK3 FOREIGN KEY (NotificationEventId) REFERENCES dbo.tbl_NotificationEvents (Id) ON DELETE CASCADE                            );
 
                            CREATE TABLE [dbo].[tbl_NotificationEvents_Roles] (
                                NotificationEventId int not null,
                                RoleId int not null,
								CONSTRAINT PK_tbl_NotificationEvents_Roles PRIMARY KEY (NotificationEventId,RoleId),
                                CONSTRAINT NotificationEvents_Roles_FK FOREIGN KEY (RoleId) REFERENCES dbo.security_roles (Id) ON DELETE CASCADE,
                                CONSTRAINT NotificationEvents_FK FOREIGN KEY (NotificationEventId) REFERENCES dbo.tbl_NotificationEvents (Id) ON DELETE CASCADE                            );

                            CREATE TABLE [dbo].[tbl_NotificationEvents_Users] (
                                NotificationEventId int not null,
                                UserId int not null,
								CONSTRAINT PK_tbl_NotificationEvents_Users PRIMARY KEY (NotificationEventId,UserId),
                                CONSTRAINT tbl_NotificationEvents_Users_FK FOREIGN KEY (UserId) REFERENCES dbo.security_users (Id) ON DELETE CASCADE,
                                CONSTRAINT NotificationEvents_FK2 FOREIGN KEY (NotificationEventId) REFERENCES dbo.tbl_NotificationEvents (Id) ON DELETE CASCADE
                            );
                            Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(
                                    (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 5), N'مدیریت اعلان‌ها', 'eventNotifications', 17, null,0,null);
                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=17 and link='eventNotifications'), 0, N'مدیریت اعلان‌ها');
                            Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=17 and link='eventNotifications'), 1, N'Event Notifications');

                            ALTER TABLE  [dbo].[tbl_Notifications] ADD Color NVARCHAR(10);

                            ", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Removes precision and scale from decimal type names in the stored schema XML of every
        /// data source whose SystemType is not 0.
        /// </summary>
        public class version_68 : UpgradeUnit
        {
            public version_68()
            {
                this.Version = 68;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // This reader comes from DataSource.Helper rather than from conn and t, and it
                // stays open while the loop writes updates through conn and t.
                SqlDataReader reader = DataSource.Helper.ExecSqlQuery("select Id, [Schema] from dbo.tbl_DataSources where SystemType <> 0");
                while (reader.Read())
                {
                    long id = (long)reader[0];
                    string schema = (string)reader[1];

                    // A NULL Schema fails the (string) cast before this test, so only empty
                    // strings reach the skip here.
                    if (!string.IsNullOrEmpty(schema))
                    {
                        var data = new DataSet();
                        // The schema text is loaded as a DataSet, and only its table named
                        // "SchemaTable" is used.
                        data.ReadXml(new StringReader(schema));
                        // If the XML has no SchemaTable, tb is null.
                        var tb = data.Tables["SchemaTable"];

                        // With tb null, `tb?.Rows.Count` is a null int?, the comparison is false,
                        // and the loop body never runs.
                        for (int i = 0; i < tb?.Rows.Count; i++)
                        {
                            var dr = tb.Rows[i];
                            var dt1 = dr["DataTypeName"].ToString();
                            // Case-insensitive match, replaced in lowercase. For example,
                            // "Decimal(18,2)" and "decimal(28,8)" both become "decimal". "decimal"
                            // without arguments and other types are left as they are.
                            dt1 = System.Text.RegularExpressions.Regex.Replace(dt1, @"decimal\(\d+,\d+\)", "decimal", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            dr["DataTypeName"] = dt1;
                        }

                        var strwrite = new StringWriter();
                        // Only SchemaTable is written back, not the whole DataSet that was read.
                        tb?.WriteXml(strwrite);
                        var result = strwrite.GetStringBuilder().ToString();

                        // Parameters carry the schema and id, so XML content such as quotes does
                        // not end up in the SQL text.
                        var updateCommand = new SqlCommand("Update tbl_DataSources Set [Schema] = @schema Where Id = @id", conn, t);
                        updateCommand.Parameters.AddWithValue("@schema", result);
                        updateCommand.Parameters.AddWithValue("@id", id);
                        updateCommand.ExecuteNonQuery();

                    }

                }
                reader.Close();
            }
        }
        /// <summary>
        /// Creates tbl_IntervalFetchHistory, which records fetch ranges, affected row counts and
        /// durations per data source.
        /// </summary>
        public class version_69 : UpgradeUnit
        {
            public version_69()
            {
                this.Version = 69;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // ExecuteDate defaults to the current time. DatasourceId is an int with no foreign
                // key, unlike the bigint ids used by the data source tables elsewhere.
                var sql = @"CREATE TABLE [dbo].tbl_IntervalFetchHistory (
                                Id int not null identity(1,1) primary key,
                                DatasourceId int not null,
                                [From] nvarchar(4000) null,
                                [To] nvarchar(4000) null,
                                EffectedRows int not null,
                                Duration bigint not null,
                                ExecuteDate datetime2 not null default getdate(),
                            )";
                // The CREATE runs on a new connection, opened from the connection string of
                // DashboardAppDataEntities, and is not enlisted in t. It takes effect as soon as
                // ExecuteNonQuery returns, and the using block closes the connection.
                using (var conn2 = new SqlConnection((new DashboardAppDataEntities()).Database.Connection.ConnectionString))
                {
                    conn2.Open();
                    new SqlCommand(sql, conn2).ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Changes the column of every number control in every form's data table, and in its
        /// multirow child tables, to decimal(18,0).
        /// </summary>
        public class version_70 : UpgradeUnit
        {
            public version_70()
            {
                this.Version = 70;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {

                // The reader comes from DataSource.Helper, while the ALTERs below go through conn
                // and t.
                var reader = DataSource.Helper.ExecSqlQuery("select Id, [Detail], TableName from dbo.tbl_Forms");
                while (reader.Read())
                {
                    var Id = (int)reader[0];
                    var jsonModel = (string)reader[1];
                    var TableName = (string)reader[2];

                    // Detail holds the form model as JSON, which is parsed so that the controls
                    // and their types can be walked.
                    var model = JsonConvert.DeserializeObject<Forms.Model>(jsonModel);
                    // GetAllControls is materialized with ToList before the loop, so the control
                    // sequence is fixed before any ALTER runs.
                    var controls = BLL.Forms.Tables.GetAllControls(model).ToList();
                    foreach (var control in controls)
                    {
                        changeTableType(control, TableName, conn, t);

                        // A multirow control keeps its values in a separate table, whose name
                        // getTablenameBaseOnMultiRowForm derives from the parent table name and
                        // the control.
                        if (control.type == Forms.Model.CONTROL_TYPE_MULTI_ROW)
                        {
                            // Only the first row of a multirow control is used as the column
                            // template for the child table. A control with no rows has no columns
                            // to convert.
                            foreach (var item in control.multiRowForm.rows?.FirstOrDefault() ?? Enumerable.Empty<Forms.Control>())
                            {
                                // Each child control is altered in the child table, not in the
                                // form's own table.
                                changeTableType(item, Forms.Tables.getTablenameBaseOnMultiRowForm(TableName, control), conn, t);
                            }
                        }

                    }

                }

                reader.Close();
            }

            /// <summary>
            /// Changes a column only when the control is a number control; any other control type
            /// leaves the table untouched. The table name v and control.name are put into the SQL
            /// text inside brackets.
            /// </summary>
            private void changeTableType(Forms.Control control, string v, SqlConnection conn, SqlTransaction t)
            {
                if (control.type == Forms.Model.CONTROL_TYPE_NUMBER)
                {
                    // decimal(18,0) stores whole numbers only, so any fractional part is lost in
                    // the conversion.
                    new SqlCommand($"ALTER TABLE [{v}] ALTER COLUMN [{control.name}] decimal(18,0)", conn, t).ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Walks every form and its multirow child tables the same way as version_70 does, and
        /// widens number columns to decimal(28,8).
        /// </summary>
        public class version_71 : UpgradeUnit
        {
            public version_71()
            {
                this.Version = 71;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {

                // Reads the same Id, Detail and TableName columns of tbl_Forms as version_70.
                var reader = DataSource.Helper.ExecSqlQuery("select Id, [Detail], TableName from dbo.tbl_Forms");
                while (reader.Read())
                {
                    var Id = (int)reader[0];
                    var jsonModel = (string)reader[1];
                    var TableName = (string)reader[2];

                    var model = JsonConvert.DeserializeObject<Forms.Model>(jsonModel);
                    var controls = BLL.Forms.Tables.GetAllControls(model).ToList();
                    foreach (var control in controls)
                    {
                        changeTableType(control, TableName, conn, t);

                        // Multirow controls are handled as in version_70: only the first row's
                        // controls are taken as the child table's columns.
                        if (control.type == Forms.Model.CONTROL_TYPE_MULTI_ROW)
                        {
                            // When rows is null, `?.` together with `??` yields an empty sequence,
                            // so no ALTER is sent.
                            foreach (var item in control.multiRowForm.rows?.FirstOrDefault() ?? Enumerable.Empty<Forms.Control>())
                            {
                                changeTableType(item, Forms.Tables.getTablenameBaseOnMultiRowForm(TableName, control), conn, t);
                            }
                        }

                    }

                }

                reader.Close();
            }

            /// <summary>
            /// Same filter as version_70's helper: only number controls get an ALTER.
            /// </summary>
            private void changeTableType(Forms.Control control, string v, SqlConnection conn, SqlTransaction t)
            {
                if (control.type == Forms.Model.CONTROL_TYPE_NUMBER)
                {
                    // decimal(28,8) holds up to 20 integer digits and 8 fractional digits. For
                    // example, 12345.123456789 is stored rounded to 12345.12345679.
                    new SqlCommand($"ALTER TABLE [{v}] ALTER COLUMN [{control.name}] decimal(28,8)", conn, t).ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Makes tbl_Menus.Detail an nvarchar(max) column so that it has no length limit.
        /// </summary>
        public class version_72 : UpgradeUnit
        {
            public version_72()
            {
                this.Version = 72;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                new SqlCommand($"ALTER TABLE [dbo].[tbl_Menus] ALTER COLUMN [Detail] nvarchar(max)", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Removes the DeleteDataTable trigger, the MJ_DataSourcesLog table and two foreign keys
        /// where they exist, then re-adds FK_Owner_Users on tbl_Comments.
        /// </summary>
        public class version_73 : UpgradeUnit
        {
            public version_73()
            {
                this.Version = 73;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // Each drop is guarded by an existence check, so the batch runs whatever the
                // database's prior state. Dropping FK_Owner_Users first lets the ADD recreate it
                // with ON DELETE SET NULL, so deleting a user clears Owner on their comments.
                // FK_tbl_Charts_security_Users is dropped and not re-added in this batch. The
                // TRY/CATCH lines are commented out, so an error stops the batch and surfaces from
                // ExecuteNonQuery.
                new SqlCommand($@"--BEGIN TRY
                                                IF EXISTS (SELECT * FROM sys.objects WHERE [name] = N'DeleteDataTable' AND [type] = 'TR')
                                                BEGIN
                                                    DROP TRIGGER [dbo].[DeleteDataTable]
                                                END
                                                IF OBJECT_ID('dbo.MJ_DataSourcesLog', 'U') IS NOT NULL DROP TABLE [dbo].[MJ_DataSourcesLog];
                                                IF (OBJECT_ID('FK_Owner_Users', 'F') IS NOT NULL) ALTER TABLE dbo.tbl_Comments DROP CONSTRAINT FK_Owner_Users;
                                                IF (OBJECT_ID('FK_tbl_Charts_security_Users', 'F') IS NOT NULL) ALTER TABLE dbo.tbl_Charts DROP CONSTRAINT FK_tbl_Charts_security_Users;
                                          --END TRY
                                          --BEGIN CATCH
                                          --END CATCH
                                          --BEGIN TRY
                                              ALTER TABLE dbo.tbl_Comments ADD CONSTRAINT
	                                            FK_Owner_Users FOREIGN KEY
	                                            (Owner) REFERENCES dbo.security_Users
	                                            (Id) ON UPDATE  NO ACTION 
	                                                 ON DELETE  set null;
                                          --END TRY
                                          --BEGIN CATCH
                                          --END CATCH"
                , conn, t).ExecuteNonQuery();
            }
        }



        public partial class version_74 : UpgradeUnit
        {
            /// <summary>
            /// Sets this step's version to 74.
            /// </summary>
            public version_74()
            {
                this.Version = 74;
            }
        }
    }
}
