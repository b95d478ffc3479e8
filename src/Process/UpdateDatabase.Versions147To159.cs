/*
 * Database upgrade steps numbered 147 to 159, each a nested class deriving from UpgradeUnit whose
 * upgrade method runs T-SQL through SqlCommand on the connection and transaction it is given. Most
 * steps record their number in Version from their constructor. Many steps first call
 * DataSources.createTimeTableIfNeed so that dsc_Time_Datasource, which the workflow view joins, is
 * present. Several later steps repair earlier ones: 151 and 157 drop and rebuild the time table,
 * 155 creates only the missing workflow tables and recreates the view with KeyValue, and 158
 * creates tbl_FormBackups only when it is absent. Every command is bound to the caller's
 * transaction t, so the caller decides whether a step's changes are committed.
 */
using System;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.SqlClient;
using DocumentFormat.OpenXml.EMMA;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Linq;
using System.Net.Mail;
using System.Web;
using System.Web.Security;
using System.Security.Cryptography;
using DocumentFormat.OpenXml.Math;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public partial class version_147 : UpgradeUnit
        {
            /// <summary>
            /// Creates the six workflow tables in one batch and then the workflow_instances_vw view
            /// in a second batch. The creates have no guards, so on a database that already has any
            /// of these tables the first command throws; version_155 later creates only what is
            /// missing.
            /// </summary>
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The view built below joins dsc_Time_Datasource twice, and SQL Server resolves
                // the tables a view names when the view is created, so the time table must exist
                // before the CREATE VIEW runs.
                DataSources.createTimeTableIfNeed(conn, t);
                // Tables are created parent first: instances, initiators and state names reference
                // wrk_Workflows, and assignees reference wrk_WorkflowInstances. The cascades
                // chain, so deleting one workflow row removes its instances, initiators and state
                // names, and each removed instance takes its assignee rows with it.
                // wrk_WorkflowInstancesHistory has no foreign key, so its rows stay after their
                // workflow or instance is deleted.
                new SqlCommand(@"

						Create TABLE [dbo].[wrk_Workflows] (
                                 Id bigint not null identity(1,1) primary key,
                                 Name nvarchar(1000),
                                 [Desc] nvarchar(4000),
                                 CreateDateTime datetime2,
                                 EditDateTime datetime2,
                                 CreateDate date,
                                 EditDate date,
                                 Duration int,
                                 RiskSignal int,
                                 Model nvarchar(max),
                                 Form int,
                                 Datasource bigint,
                                 DatasourceUniversal bigint,
                                 rowOrder int not null default 0,
                                 [Owner] int ,
                                 [EditUser] int 
                            );

						Create TABLE [dbo].[wrk_WorkflowInstances] (
                                 Id bigint not null identity(1,1) primary key,
                                 CreateDateTime datetime2,
                                 EditDateTime datetime2,
                                 CreateDate date,
                                 EditDate date,
                                 [Owner] int ,
                                 [EditUser] int ,
                                 [ProcessId] bigint FOREIGN KEY REFERENCES dbo.wrk_Workflows(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                                 [Desc] nvarchar(4000),
                                 [State] nvarchar(1000),
                                 StateName nvarchar(1000),
                                 StateType int,
                                 [PrevState] nvarchar(1000),
                                 PrevStateName nvarchar(1000),
                                 PrevStateType int,
                                 FormRowId bigint,
                                 FormRowDataVerionId bigint,
                                 FormId bigint
                            );

						Create TABLE [dbo].[wrk_WorkflowInstancesHistory] (
                                 Id bigint not null identity(1,1) primary key,
                                 CreateDateTime datetime2,
                                 SeenDateTime datetime2,
                                 CreateDate date,
                                 SeenDate date,
                                 [EditUser] int ,
                                 [ProcessId] bigint ,
                                 [ProcessInsanceId] bigint ,
                                 [Desc] nvarchar(4000),
                                 [State] nvarchar(1000),
                                 StateName nvarchar(1000),
                                 StateType int,
                                 PreviousState nvarchar(1000),
                                 PreviousStateName nvarchar(1000),
                                 PreviousStateType int,
                                 FormRowId bigint,
                                 FormRowDataVerionId bigint,
                                 FormId bigint
                            );

                            Create TABLE [dbo].[wrk_WorkflowAssignees] (
                                 Id bigint not null identity(1,1) primary key,
                                 [UserId] int ,
                                 [InstanceId] bigint FOREIGN KEY REFERENCES dbo.wrk_WorkflowInstances(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                                 SeenDateTime datetime2,
                                 SeenDate date,
                                 Action int,
                                 State nvarchar(400)
                            );

                            Create TABLE [dbo].[wrk_WorkflowInitiators] (
                                 Id bigint not null identity(1,1) primary key,
                                 [ProcessId] bigint FOREIGN KEY REFERENCES dbo.wrk_Workflows(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                                 [UserId] int ,
                                 [RoleId] int 
                            );

                            Create TABLE [dbo].[wrk_WorkflowStateNames] (
                                Id bigint not null identity(1,1) primary key,
                                [ProcessId] bigint FOREIGN KEY REFERENCES dbo.wrk_Workflows(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                                TaskId nvarchar(100),
                                TaskName nvarchar(100)
                            );
                        ", conn, t).ExecuteNonQuery();

                // CREATE VIEW must be the first statement in its batch, hence its own command. The
                // inner joins keep only instances whose workflow has a form, whose owner exists in
                // security_Users, and whose EditDate and CreateDate both match a Miladi row; a
                // null EditDate drops the instance. Names fall back to Username only when first
                // and last name are both null; otherwise CONCAT treats a null part as empty and
                // the trim removes the spare space, so first name 'A' with null last name gives
                // 'A'. StateName comes from wrk_WorkflowStateNames by TaskId = State, not from the
                // instance's own column.
                new SqlCommand(@"CREATE VIEW workflow_instances_vw  
                    AS  
		            SELECT
                        w.Name ProcessName,
                        f.Name AS formName,
	                    uo.Username UserOwner,
						case when uo.FirstName is null and uo.Lastname is null then uo.Username else LTRIM(RTRIM(CONCAT(uo.FirstName , ' ' , uo.Lastname)))  end UserOwnerName,
	                    ue.Username UserEdit,
						case when ue.FirstName is null and ue.Lastname is null then ue.Username else LTRIM(RTRIM(CONCAT(ue.FirstName , ' ', ue.Lastname))) end UserEditName,
	                    n.TaskName as [StateName],
                        wi.[Id]
                        ,wi.[Owner]
                        ,wi.[EditUser]
                        ,wi.[ProcessId]
                        ,wi.[State]
                        ,wi.[StateType]

                        ,wi.[PrevState]
                        ,wi.[PrevStateType]
                        ,wi.[PrevStateName]

                        ,wi.[FormRowId]
                        ,wi.[FormRowDataVerionId]
                        ,wi.[FormId]
                        ,wi.[Desc]

						,te.[Shamsi-yyyy] as EditDate
                        ,wi.[EditDateTime]
						,tc.[Shamsi-yyyy] as CreateDate
                        ,wi.[CreateDateTime]
                    FROM
                        dbo.[wrk_WorkflowInstances] wi
                        INNER JOIN dbo.wrk_Workflows w ON wi.ProcessId = w.id
                        INNER JOIN dbo.tbl_Forms f ON w.Form = f.Id
                        INNER JOIN dbo.security_Users uo ON wi.Owner = uo.id
                        left JOIN dbo.security_Users ue ON wi.EditUser = ue.id
	                    left join dbo.[wrk_WorkflowStateNames] as n on n.ProcessId = wi.ProcessId and n.TaskId = wi.State
						inner join dbo.dsc_Time_Datasource te on te.Miladi = wi.EditDate
						inner join dbo.dsc_Time_Datasource tc on tc.Miladi = wi.CreateDate

", conn, t).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Step 148 adds per-user dashboard models and a table of form model snapshots.
        /// </summary>
        public class version_148 : UpgradeUnit
        {
            public version_148()
            {
                Version = 148;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // Deleting a user or a menu also deletes the dashboard rows pointing to it through
                // the cascading foreign keys. tbl_FormBackups has no foreign keys; Parent and
                // FormId are plain columns, and version_158 creates this same table again only
                // when it is absent.
                new SqlCommand(@"

						Create TABLE [dbo].[tbl_custom_dashboards] (
                             Id bigint not null identity(1,1) primary key,
                             EditDate datetime2,
                             Model nvarchar(max),
                             [UserId] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                             [MenuId] int FOREIGN KEY REFERENCES dbo.tbl_menus(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                            );
						Create TABLE [dbo].[tbl_FormBackups] (
                             Id bigint not null identity(1,1) primary key,
							 Parent bigint,
                             FormId bigint,
                             Date datetime2,
                             Model nvarchar(max)
                            );
                        ", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Step 149 adds package and detail columns to existing tables.
        /// </summary>
        public class version_149 : UpgradeUnit
        {
            public version_149()
            {
                Version = 149;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // Three nullable columns are added in one batch, so every existing row starts with
                // null in each; PackageId carries no foreign key.
                new SqlCommand(@"
                            alter table dbo.[tbl_DatasourceInterRelationMeta] add PackageId int;
                            alter table dbo.[tbl_Forms] add PackageId int;
                            alter table dbo.[tbl_Cache] add Detail nvarchar(4000);
                        ", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Step 150 adds a session table and a table mapping an external user id to a local UserId.
        /// </summary>
        public class version_150 : UpgradeUnit
        {
            public version_150()
            {
                Version = 150;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The two tables created here don't reference the time table; the call only makes
                // sure it exists.
                DataSources.createTimeTableIfNeed(conn, t);
                // Date defaults to the server's current time and Type to 0 when an insert leaves
                // them out. UserId in both tables is bigint with no foreign key, unlike the int
                // user columns of the workflow tables.
                new SqlCommand(@"
						Create TABLE [dbo].[tbl_Sessions] (
                             Id bigint not null identity(1,1) primary key,
                             Date datetime2 not null default getdate(),
                             [Type] int not null default 0,
                             session nvarchar(512),
                             Model nvarchar(max),
                             [UserId] bigint
                            );

						Create TABLE [dbo].[tbl_Authin_UserId] (
                             Id bigint not null identity(1,1) primary key,
                             Model nvarchar(max),
                             AuthinUserId nvarchar(512),
                             [UserId] bigint
                            );
                        ", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Step 151 rebuilds the time table from scratch.
        /// </summary>
        public class version_151 : UpgradeUnit
        {
            public version_151()
            {
                Version = 151;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // OBJECT_ID with type 'U' returns null when no user table of that name exists, so
                // the drop is skipped on a database without the table.
                new SqlCommand(@"IF OBJECT_ID('dsc_Time_Datasource', 'U') IS NOT NULL DROP TABLE dbo.[dsc_Time_Datasource]", conn, t).ExecuteNonQuery();
                // Because the table was just dropped, this call builds it again instead of keeping
                // the existing rows.
                DataSources.createTimeTableIfNeed(conn, t);
            }
        }
        /// <summary>
        /// Step 152 adds KPI projects and links KPIs to them by a column.
        /// </summary>
        public class version_152 : UpgradeUnit
        {
            public version_152()
            {
                Version = 152;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                DataSources.createTimeTableIfNeed(conn, t);
                // kpi_Kpis.Project is a plain bigint with no foreign key to kpi_Projects, so it
                // can hold an id with no project row; existing KPIs start with null.
                new SqlCommand(@"
						Create TABLE [dbo].[kpi_Projects] (
                             Id bigint not null identity(1,1) primary key,
                             Date datetime2 not null default getdate(),
                             [Type] int not null default 0,
                             Name nvarchar(400),
                             Model nvarchar(max),
                             [UserId] bigint
                            );

                            ALTER TABLE dbo.kpi_Kpis ADD Project bigint;
                        ", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Step 153 adds weighting and aggregation settings to KPIs.
        /// </summary>
        public class version_153 : UpgradeUnit
        {
            public version_153()
            {
                Version = 153;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                DataSources.createTimeTableIfNeed(conn, t);
                // Both columns are nullable, so existing KPI rows get null Weight and Aggregation
                // until something writes them.
                new SqlCommand(@"
                            ALTER TABLE dbo.kpi_Kpis ADD Weight float;
                            ALTER TABLE dbo.kpi_Kpis ADD Aggregation nvarchar(400);
                        ", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Step 159 writes rate limit rules into the JsonProps of the settings table.
        /// </summary>
        public class version_159 : UpgradeUnit
        {
            public version_159()
            {
                // Version is taken from the identifier version as it stands, whereas the other
                // steps assign a literal number.
                Version = version;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The catch logs the failure through Debugger.LogException and lets upgrade return
                // normally, so an error in this update does not propagate to the caller.
                try
                {
                    // The UPDATE has no WHERE clause, so every tbl_Settings row is changed.
                    // JSON_QUERY marks the literal as JSON, so JSON_MODIFY stores it at
                    // $.ratelimit as a nested object rather than an escaped string, replacing any
                    // value already there. The rules allow 20 requests per minute for upload/get
                    // and for account/getCaptcha, and 200 per minute for the rule whose controller
                    // and action are both " * ". The doubled quotes are how a C# verbatim string
                    // writes one quote character.
                    new SqlCommand(@"update [dbo].[tbl_Settings]
                            set JsonProps = JSON_MODIFY(JsonProps, '$.ratelimit', JSON_QUERY('{""enable"":true,""rules"":[{""controller"":""upload"",""action"":""get"",""type"":""minute"",""count"":20},{""controller"":""account"",""action"":""getCaptcha"",""type"":""minute"",""count"":20},{""controller"":"" * "",""action"":"" * "",""type"":""minute"",""count"":200}]}'))
                            ", conn, t).ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Debugger.LogException(ex);
                }
            }
        }
        /// <summary>
        /// Step 158 makes sure tbl_FormBackups and the time table both exist.
        /// </summary>
        public class version_158 : UpgradeUnit
        {
            public version_158()
            {
                Version = 158;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {

                // The IF guard turns this into a no-op where version_148 already built
                // tbl_FormBackups; the column list matches that step's, so either path leaves the
                // same shape.
                new SqlCommand(@"IF OBJECT_ID('tbl_FormBackups', 'U') IS NULL
                             Create TABLE [dbo].[tbl_FormBackups] (
                             Id bigint not null identity(1,1) primary key,
							 Parent bigint,
                             FormId bigint,
                             Date datetime2,
                             Model nvarchar(max)
                            );", conn, t).ExecuteNonQuery();
                DataSources.createTimeTableIfNeed(conn, t);
            }


        }
       
        /// <summary>
        /// Step 157 rebuilds the time table again.
        /// </summary>
        public class version_157 : UpgradeUnit
        {
            public version_157()
            {
                Version = 157;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // Unlike version_151, this DROP has no existence check, so on a database without
                // dsc_Time_Datasource the command throws and the rebuild below is never reached.
                new SqlCommand(@"drop table [dbo].[dsc_Time_Datasource];", conn, t).ExecuteNonQuery();
                // Recreating the table right after the drop keeps the views that join
                // dsc_Time_Datasource resolvable.
                DataSources.createTimeTableIfNeed(conn, t);
            }
        }
        /// <summary>
        /// Step 156 adds an extra schema column to data sources.
        /// </summary>
        public class version_156 : UpgradeUnit
        {
            public version_156()
            {
                Version = 156;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // SchemaExtra is added without a guard, so running this on a table that already
                // has the column raises an error.
                new SqlCommand(@"alter TABLE [dbo].[tbl_Datasources] Add SchemaExtra nvarchar(max)", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Step 155 completes or rebuilds the workflow schema from version_147 and extends
        /// instances with KeyValue.
        /// </summary>
        public class version_155 : UpgradeUnit
        {
            public version_155()
            {
                Version = 155;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The view recreated at the end of this step joins dsc_Time_Datasource, which must
                // exist when CREATE VIEW runs.
                DataSources.createTimeTableIfNeed(conn, t);

                // This batch runs only the pieces that are missing, so it can complete a partly
                // applied workflow schema from an earlier step. If wrk_Workflows exists without
                // wrk_WorkflowInstances, it is dropped together with the tables that reference it
                // and recreated with the full column list.
                // Tables are created parent first because the foreign keys on instances,
                // initiators and state names need wrk_Workflows, and assignees need
                // wrk_WorkflowInstances.
                new SqlCommand(@"

						IF OBJECT_ID('wrk_WorkflowInstances', 'U') IS NULL AND OBJECT_ID('wrk_Workflows', 'U') IS NOT NULL
                        BEGIN
                        IF OBJECT_ID('wrk_WorkflowInitiators', 'U') IS NOT NULL Drop table dbo.wrk_WorkflowInitiators
                        IF OBJECT_ID('wrk_WorkflowStateNames', 'U') IS NOT NULL Drop table dbo.wrk_WorkflowStateNames
                        Drop table dbo.wrk_Workflows
                        END

                        IF OBJECT_ID('wrk_Workflows', 'U') IS NULL Create TABLE [dbo].[wrk_Workflows] (
                                 Id bigint not null identity(1,1) primary key,
                                 Name nvarchar(1000),
                                 [Desc] nvarchar(4000),
                                 CreateDateTime datetime2,
                                 EditDateTime datetime2,
                                 CreateDate date,
                                 EditDate date,
                                 Duration int,
                                 RiskSignal int,
                                 Model nvarchar(max),
                                 Form int,
                                 Datasource bigint,
                                 DatasourceUniversal bigint,
                                 rowOrder int not null default 0,
                                 [Owner] int ,
                                 [EditUser] int 
                            );

						IF OBJECT_ID('wrk_WorkflowInstances', 'U') IS NULL Create TABLE [dbo].[wrk_WorkflowInstances] (
                                 Id bigint not null identity(1,1) primary key,
                                 CreateDateTime datetime2,
                                 EditDateTime datetime2,
                                 CreateDate date,
                                 EditDate date,
                                 [Owner] int ,
                                 [EditUser] int ,
                                 [ProcessId] bigint FOREIGN KEY REFERENCES dbo.wrk_Workflows(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                                 [Desc] nvarchar(4000),
                                 [State] nvarchar(1000),
                                 StateName nvarchar(1000),
                                 StateType int,
                                 [PrevState] nvarchar(1000),
                                 PrevStateName nvarchar(1000),
                                 PrevStateType int,
                                 FormRowId bigint,
                                 FormRowDataVerionId bigint,
                                 FormId bigint
                            );

						IF OBJECT_ID('wrk_WorkflowInstancesHistory', 'U') IS NULL Create TABLE [dbo].[wrk_WorkflowInstancesHistory] (
                                 Id bigint not null identity(1,1) primary key,
                                 CreateDateTime datetime2,
                                 SeenDateTime datetime2,
                                 CreateDate date,
                                 SeenDate date,
                                 [EditUser] int ,
                                 [ProcessId] bigint ,
                                 [ProcessInsanceId] bigint ,
                                 [Desc] nvarchar(4000),
                                 [State] nvarchar(1000),
                                 StateName nvarchar(1000),
                                 StateType int,
                                 PreviousState nvarchar(1000),
                                 PreviousStateName nvarchar(1000),
                                 PreviousStateType int,
                                 FormRowId bigint,
                                 FormRowDataVerionId bigint,
                                 FormId bigint
                            );

                            IF OBJECT_ID('wrk_WorkflowAssignees', 'U') IS NULL Create TABLE [dbo].[wrk_WorkflowAssignees] (
                                 Id bigint not null identity(1,1) primary key,
                                 [UserId] int ,
                                 [InstanceId] bigint FOREIGN KEY REFERENCES dbo.wrk_WorkflowInstances(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                                 SeenDateTime datetime2,
                                 SeenDate date,
                                 Action int,
                                 State nvarchar(400)
                            );

                            IF OBJECT_ID('wrk_WorkflowInitiators', 'U') IS NULL Create TABLE [dbo].[wrk_WorkflowInitiators] (
                                 Id bigint not null identity(1,1) primary key,
                                 [ProcessId] bigint FOREIGN KEY REFERENCES dbo.wrk_Workflows(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                                 [UserId] int ,
                                 [RoleId] int 
                            );

                            IF OBJECT_ID('wrk_WorkflowStateNames', 'U') IS NULL Create TABLE [dbo].[wrk_WorkflowStateNames] (
                                Id bigint not null identity(1,1) primary key,
                                [ProcessId] bigint FOREIGN KEY REFERENCES dbo.wrk_Workflows(Id) ON DELETE CASCADE ON UPDATE CASCADE,
                                TaskId nvarchar(100),
                                TaskName nvarchar(100)
                            );
                        ", conn, t).ExecuteNonQuery();
                // Runs after the batch above has ensured wrk_WorkflowInstances exists. It has no
                // guard, so the step fails if the column is already present. The view below
                // selects wi.KeyValue, so this must come first.
                new SqlCommand(@"
                            ALTER TABLE dbo.wrk_WorkflowInstances ADD KeyValue nvarchar(max);
                           ", conn, t).ExecuteNonQuery();
                // The old view is dropped so it can be recreated with KeyValue; drop and create
                // are separate commands because CREATE VIEW must open its own batch.
                new SqlCommand(@"IF OBJECT_ID('workflow_instances_vw', 'V') IS not NULL 
                        DROP VIEW workflow_instances_vw ", conn, t).ExecuteNonQuery();
                // Same definition as the view in version_147 with wi.KeyValue added; the join
                // filters, name fallbacks and date lookups are unchanged.
                new SqlCommand(@"CREATE VIEW workflow_instances_vw  
                    AS  
		            SELECT
                        w.Name ProcessName,
                        f.Name AS formName,
	                    uo.Username UserOwner,
						case when uo.FirstName is null and uo.Lastname is null then uo.Username else LTRIM(RTRIM(CONCAT(uo.FirstName , ' ' , uo.Lastname)))  end UserOwnerName,
	                    ue.Username UserEdit,
						case when ue.FirstName is null and ue.Lastname is null then ue.Username else LTRIM(RTRIM(CONCAT(ue.FirstName , ' ', ue.Lastname))) end UserEditName,
	                    n.TaskName as [StateName],
                        wi.[Id]
                        ,wi.[Owner]
                        ,wi.[EditUser]
                        ,wi.[ProcessId]
                        ,wi.[State]
                        ,wi.[StateType]

                        ,wi.[PrevState]
                        ,wi.[PrevStateType]
                        ,wi.[PrevStateName]

                        ,wi.[FormRowId]
                        ,wi.[FormRowDataVerionId]
                        ,wi.[FormId]
                        ,wi.[Desc]
                        ,wi.[KeyValue]

						,te.[Shamsi-yyyy] as EditDate
                        ,wi.[EditDateTime]
						,tc.[Shamsi-yyyy] as CreateDate
                        ,wi.[CreateDateTime]
                    FROM
                        dbo.[wrk_WorkflowInstances] wi
                        INNER JOIN dbo.wrk_Workflows w ON wi.ProcessId = w.id
                        INNER JOIN dbo.tbl_Forms f ON w.Form = f.Id
                        INNER JOIN dbo.security_Users uo ON wi.Owner = uo.id
                        left JOIN dbo.security_Users ue ON wi.EditUser = ue.id
	                    left join dbo.[wrk_WorkflowStateNames] as n on n.ProcessId = wi.ProcessId and n.TaskId = wi.State
						inner join dbo.dsc_Time_Datasource te on te.Miladi = wi.EditDate
						inner join dbo.dsc_Time_Datasource tc on tc.Miladi = wi.CreateDate

", conn, t).ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Step 154 adds KPI columns and wires a type 7 menu category and two menus into the menu
        /// tables.
        /// </summary>
        public class version_154 : UpgradeUnit
        {
            public version_154()
            {
                Version = 154;
            }

            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                // The batch below doesn't use the time table; the call only makes sure it exists.
                DataSources.createTimeTableIfNeed(conn, t);
                // The category row is inserted before the messages that look it up, and each
                // lookup uses select top 1 with no ORDER BY, so if several rows match, which one
                // is picked is not fixed. Messages use ObjectType 1 for the category and 0 for
                // menus, with Lang 0 holding the Persian label and Lang 1 the English one. Order
                // values step by 1000, placing type 7 at 3000 between types 2 and 6. Nothing
                // checks for existing rows, so a second run duplicates them.
                new SqlCommand(@"
                            ALTER TABLE dbo.kpi_Kpis ADD Link int;
                            ALTER TABLE dbo.kpi_Kpis ADD DataMode nvarchar(100);

                            INSERT INTO [dbo].[tbl_MenuCategories] ( [MainMenuId], [Type], [Name]) VALUES (3, 7, N'ارزیابی عملکرد');
                            INSERT INTO [dbo].[tbl_Messages] ( [ObjectType], [ObjectId], [Lang], [Message]) VALUES (1, (select top 1 Id from tbl_MenuCategories where [Type] = 7) , 0, N'ارزیابی عملکرد');
                            INSERT INTO [dbo].[tbl_Messages] ( [ObjectType], [ObjectId], [Lang], [Message]) VALUES (1, (select top 1 Id from tbl_MenuCategories where [Type] = 7) , 1, N'Kpi Management');

                            UPDATE [dbo].[tbl_MenuCategories] set [Order] = 1000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 1);       
                            UPDATE [dbo].[tbl_MenuCategories] set [Order] = 2000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 2);
                            UPDATE [dbo].[tbl_MenuCategories] set [Order] = 3000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 7);
                            UPDATE [dbo].[tbl_MenuCategories] set [Order] = 4000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 6);
                            UPDATE [dbo].[tbl_MenuCategories] set [Order] = 5000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 4);
                            UPDATE [dbo].[tbl_MenuCategories] set [Order] = 6000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 5);

                            Insert Into[dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(0, N'مدیریت گردش کار', 'bpms', 19, null, 0, null);
                            Insert Into[dbo].[tbl_Menu_MenuCategory] (MenuId, [MenuCategoryId], [Order]) values(((select top 1 Id from[dbo].[tbl_Menus] where[type] = 19 and link = 'bpms')), (select top 1 Id from[dbo].[tbl_MenuCategories] where [type] = 6), 0);
                            Insert Into[dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values(0, (select top 1 Id from[dbo].[tbl_Menus] where[type] = 19 and link = 'bpms'), 0, N'مدیریت گردش کار');
                            Insert Into[dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values(0, (select top 1 Id from[dbo].[tbl_Menus] where[type] = 19 and link = 'bpms'), 1, N'Workflow Management');

							Insert Into[dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(0, N'مدیریت شاخص" + "\u200C" + @"ها', 'bsc/projects', 20, null, 0, null);
                            Insert Into[dbo].[tbl_Menu_MenuCategory] (MenuId, [MenuCategoryId], [Order]) values(((select top 1 Id from[dbo].[tbl_Menus] where[type] = 20 and link = 'bsc/projects')), (select top 1 Id from[dbo].[tbl_MenuCategories] where [type] = 7), 0);
                            Insert Into[dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values(0, (select top 1 Id from[dbo].[tbl_Menus] where[type] = 20 and link = 'bsc/projects'), 0, N'مدیریت شاخص" + "\u200C" + @"ها');
                            Insert Into[dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values(0, (select top 1 Id from[dbo].[tbl_Menus] where[type] = 20 and link = 'bsc/projects'), 1, N'Kpi Management');


                           ", conn, t).ExecuteNonQuery();
            }
        }





    }
}
