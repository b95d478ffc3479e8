-- The application database (EDMs.DashboardAppDataEntities) at schema version 159.
-- Run once on an empty database (SQL Server 2016 or later); the file is UTF-8, e.g.
--   sqlcmd -S <server> -d <database> -f 65001 -i schema.sql
-- Tables altered by the upgrade steps (BLL.Process.UpdateDatabase) are created here in their
-- altered form, followed by the rows the steps insert (menus, menu categories, captions, the logs
-- data source). The tbl_Version row at the end tells UpdateDatabase.Update() that the database is
-- current, and its AppVersion 0 lets UpdateDatabase.UpdateAppVersion() add the sample form. The
-- settings row and the admin user are created by the code on first use.

-- Users, roles and permissions

CREATE TABLE [dbo].[security_Users] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_security_Users] PRIMARY KEY,
    [Username] nvarchar(256) NOT NULL,
    [Password] nvarchar(500) NULL,
    [PAsswordSalt] nvarchar(500) NULL,
    [FirstName] nvarchar(400) NULL,
    [LastName] nvarchar(400) NULL,
    [Mobile] nvarchar(50) NULL,
    [Email] nvarchar(400) NULL,
    [Detail] nvarchar(max) NULL,
    [IsApproved] bit NOT NULL DEFAULT 1,
    [Properties] nvarchar(max) NULL,
    [ExpireTime] datetime2 NULL,
    [Type] int NOT NULL DEFAULT 0,
    [ForceChangePass] bit NOT NULL DEFAULT 0,
    [PasswordPolicy] bit NOT NULL DEFAULT 0,
    [State] int NOT NULL DEFAULT 0,
    [Sign] varbinary(64) NULL,
    [sessionTime] int NOT NULL DEFAULT 0,
    [Organization] nvarchar(1000) NULL,
    [CreateDate] datetime2 DEFAULT getdate(),
    [EditDate] datetime2 DEFAULT getdate(),
    [AccessType] int NOT NULL DEFAULT 0
);
CREATE NONCLUSTERED INDEX [NonClusteredIndex-Username] ON [dbo].[security_Users] ([Username] ASC);

CREATE TABLE [dbo].[security_Roles] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_security_Roles] PRIMARY KEY,
    [RoleName] nvarchar(400) NULL,
    [ParentRole] int NOT NULL DEFAULT 0,
    [Detail] nvarchar(max) NULL,
    [Type] int NOT NULL DEFAULT 0,
    [Sign] varbinary(64) NULL,
    [NeedMultiFactorAuthentication] bit NOT NULL DEFAULT 0,
    [MultiFactorAuthenticationType] int NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[security_UsersInRoles] (
    [UserId] int NOT NULL CONSTRAINT [FK_security_UsersInRoles_security_Users] FOREIGN KEY REFERENCES [dbo].[security_Users] ([Id]) ON DELETE CASCADE,
    [RoleId] int NOT NULL CONSTRAINT [FK_security_UsersInRoles_security_Roles] FOREIGN KEY REFERENCES [dbo].[security_Roles] ([Id]) ON DELETE CASCADE,
    CONSTRAINT [PK_security_UsersInRoles] PRIMARY KEY ([UserId], [RoleId])
);

CREATE TABLE [dbo].[security_PermissionsInRoles] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_security_PermissionsInRoles] PRIMARY KEY,
    [ObjectType] int NOT NULL,
    [ObjectId] int NOT NULL,
    [Action] int NOT NULL,
    [RoleId] int NOT NULL CONSTRAINT [FK_security_PermissionsInRoles_security_Roles] FOREIGN KEY REFERENCES [dbo].[security_Roles] ([Id]) ON DELETE CASCADE
);
CREATE NONCLUSTERED INDEX [NonClusteredIndex-Object-Type] ON [dbo].[security_PermissionsInRoles] ([ObjectType] ASC, [ObjectId] ASC);

CREATE TABLE [dbo].[security_RoleAdmins] (
    [Id] int NOT NULL IDENTITY(1,1) PRIMARY KEY,
    [RoleId] int NOT NULL,
    [UserId] int NOT NULL,
    CONSTRAINT [FK_security_RoleAdmins_security_Users] FOREIGN KEY ([UserId]) REFERENCES [dbo].[security_Users] ([Id]) ON UPDATE NO ACTION ON DELETE CASCADE,
    CONSTRAINT [FK_security_RoleAdmins_security_Roles] FOREIGN KEY ([RoleId]) REFERENCES [dbo].[security_Roles] ([Id]) ON UPDATE NO ACTION ON DELETE CASCADE
);

-- Settings, version, licence

CREATE TABLE [dbo].[tbl_Settings] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_tbl_Settings] PRIMARY KEY,
    [Mail] nvarchar(max) NULL,
    [Log] nvarchar(4000) NULL,
    [DefaultRole] int NULL,
    [JsonProps] nvarchar(max) NULL,
    [CustomChartVersion] bigint NOT NULL DEFAULT 0,
    [Logo] varbinary(max) NULL,
    [LogoInverse] varbinary(max) NULL,
    [Language] int NOT NULL DEFAULT 0,
    [Brand] nvarchar(400) NULL
);

CREATE TABLE [dbo].[tbl_Version] (
    [version] int NOT NULL CONSTRAINT [PK_tbl_Version] PRIMARY KEY,
    [AppVersion] int NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[tbl_License] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_tbl_License] PRIMARY KEY,
    [License] nvarchar(max) NULL
);

-- Packages, data sources, charts

CREATE TABLE [dbo].[tbl_Packages] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_tbl_Packages] PRIMARY KEY,
    [Name] nvarchar(1000) NULL,
    [Parent] int NULL,
    [Scope] int NOT NULL DEFAULT 0,
    [Trash] bit NOT NULL DEFAULT 0,
    [Owner] int NULL
);

CREATE TABLE [dbo].[tbl_DataSources] (
    [Id] bigint NOT NULL IDENTITY(1,1) CONSTRAINT [PK_tbl_DataSources] PRIMARY KEY,
    [Name] nvarchar(1000) NULL,
    [Type] int NOT NULL,
    [AutoReresh] int NOT NULL DEFAULT 0,
    [LastRefresh] datetime2 NULL,
    [Detail] nvarchar(max) NULL,
    [TableName] nvarchar(500) NULL,
    [Schema] nvarchar(max) NULL,
    [UniqueId] nvarchar(200) NULL,
    [PackageId] int NULL,
    [Trash] bit NOT NULL DEFAULT 0,
    [Owner] int NULL,
    [Schedule] nvarchar(max) NULL,
    [SystemType] int NOT NULL DEFAULT 0,
    [Version] int NOT NULL DEFAULT 1,
    [Sign] varbinary(64) NULL,
    [MetaInfo] nvarchar(max) NULL,
    [FormDetail] nvarchar(max) NULL,
    [UpdateUser] int NULL,
    [CreateDate] datetime2 NULL,
    [UpdateDate] datetime2 NULL,
    [ModelType] int NOT NULL DEFAULT 0,
    [SchemaExtra] nvarchar(max) NULL
);

CREATE TABLE [dbo].[tbl_Partitions] (
    [DataSourceId] bigint NOT NULL CONSTRAINT [FK_tbl_Partitions_tbl_DataSources] FOREIGN KEY REFERENCES [dbo].[tbl_DataSources] ([Id]) ON DELETE CASCADE,
    [PartitionIndex] int NOT NULL,
    [LastRefresh] datetime2 NULL,
    CONSTRAINT [PK_tbl_Partitions] PRIMARY KEY ([DataSourceId], [PartitionIndex])
);

CREATE TABLE [dbo].[tbl_DatasourceInterRelationMeta] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_tbl_DatasourceInterRelationMeta] PRIMARY KEY,
    [Name] nvarchar(1000) NULL,
    [Data] nvarchar(max) NULL,
    [PackageId] int NULL
);

-- DatasourceInterRelationMetaId 0 marks relations made by the code without a meta row.
CREATE TABLE [dbo].[tbl_DatasourceInterRelation] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_tbl_DatasourceInterRelation] PRIMARY KEY,
    [DatasourceInterRelationMetaId] int NOT NULL DEFAULT 0,
    [LeftDatasourceId] int NOT NULL,
    [LeftColumnName] nvarchar(1000) NULL,
    [RightDatasourceId] int NOT NULL,
    [RightColumnName] nvarchar(1000) NULL,
    [Operand] nvarchar(50) NULL,
    [JoinType] nvarchar(50) NULL,
    [Cardinality] int NOT NULL DEFAULT 0,
    [IsActive] bit NOT NULL DEFAULT 1,
    [Direction] int NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[tbl_GlobalVariables] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_tbl_GlobalVariables] PRIMARY KEY,
    [Name] nvarchar(1000) NULL,
    [Scope] int NOT NULL DEFAULT 0,
    [Value] nvarchar(max) NULL,
    [DefaultValue] nvarchar(max) NULL,
    [ValuesType] int NULL
);

CREATE TABLE [dbo].[tbl_SyncUserVariables] (
    Id int not null identity(1,1) constraint pk_ImagenesUsario primary key,
    DatasourceId int not null,
    UsernameColumn nvarchar(1000) not null,
    VariableValueColumn nvarchar(1000) not null,
    VariableName nvarchar(1000) not null,
    LastSyncTime datetime2 null
);

CREATE TABLE [dbo].[tbl_OlapCalculatedColumn] (
    Id int not null identity(1,1) primary key,
    DatasourceId bigint not null,
    Name nvarchar(1000),
    DataType int,
    Formula nvarchar(max),
    FormulaType int not null default 0,
    ColumnType int not null default 0,
    CONSTRAINT tbl_OlapCalculatedColumn_FK FOREIGN KEY (DatasourceId) REFERENCES dbo.tbl_Datasources (Id) ON DELETE CASCADE
);

CREATE TABLE [dbo].[tbl_OlapCalculatedTables] (
    Id int not null identity(1,1) primary key,
    [DatasourceId] bigint FOREIGN KEY REFERENCES dbo.tbl_datasources(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    [Owner] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    [Date] datetime2,
    Name nvarchar(1000),
    Formula nvarchar(1000)
);

CREATE TABLE [dbo].[tbl_IntervalFetchHistory] (
    Id int not null identity(1,1) primary key,
    DatasourceId int not null,
    [From] nvarchar(4000) null,
    [To] nvarchar(4000) null,
    EffectedRows int not null,
    Duration bigint not null,
    ExecuteDate datetime2 not null default getdate()
);

CREATE TABLE [dbo].[tbl_Charts] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_tbl_Charts] PRIMARY KEY,
    [Type] int NOT NULL,
    [Name] nvarchar(4000) NULL,
    [Measurs] nvarchar(max) NULL,
    [SeriesLevel] nvarchar(max) NULL,
    [Kpis] nvarchar(max) NULL,
    [Hierarchies] nvarchar(max) NULL,
    [Provisions] nvarchar(max) NULL,
    [CubeName] nvarchar(1000) NULL,
    [Detail] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [UserId] int NULL,
    [LastModifiedTime] datetime2 NULL,
    [Uniquename] nvarchar(1000) NULL,
    [OwnerUser] int NULL,
    [PackageId] int NULL,
    [Trash] bit NOT NULL DEFAULT 0,
    [Version] int NOT NULL DEFAULT 1,
    [LastVersionChartId] int NULL,
    [IsCustom] bit NOT NULL DEFAULT 0,
    [Sign] varbinary(64) NULL,
    [ExportApi] bit NOT NULL DEFAULT 0,
    [ApiKey] uniqueidentifier NOT NULL DEFAULT newid()
);

-- Links charts with their data sources (tbl_Charts.tbl_DataSources / tbl_DataSources.tbl_Charts).
CREATE TABLE [dbo].[tbl_DataSource_Chart] (
    [DatasourceNewId] bigint NOT NULL CONSTRAINT [FK_tbl_DataSource_Chart_tbl_DataSources] FOREIGN KEY REFERENCES [dbo].[tbl_DataSources] ([Id]) ON DELETE CASCADE,
    [ChartId] int NOT NULL CONSTRAINT [FK_tbl_DataSource_Chart_tbl_Charts] FOREIGN KEY REFERENCES [dbo].[tbl_Charts] ([Id]) ON DELETE CASCADE,
    CONSTRAINT [PK_tbl_DataSource_Chart] PRIMARY KEY ([DatasourceNewId], [ChartId])
);

CREATE TABLE [dbo].[tbl_Alerts] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_tbl_Alerts] PRIMARY KEY,
    [ChartId] int NOT NULL,
    [JobId] uniqueidentifier NULL,
    [Detail] nvarchar(max) NULL
);

CREATE TABLE [dbo].[tbl_Versions] (
    Id int not null identity(1,1) primary key,
    Type int not null,
    ObjectId int not null,
    Action int not null,
    [date] datetime2 not null default getdate(),
    [user] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    Content nvarchar(max) not null,
    ObjectSubId int not null default 0
);

CREATE TABLE [dbo].[tbl_Cache] (
    Id int not null identity(1,1) primary key,
    Hash nvarchar(64),
    Result nvarchar(max),
    createDate datetime2(7),
    ChartId int,
    Detail nvarchar(4000)
);
CREATE INDEX [Hash_index] ON [dbo].[tbl_Cache]([Hash]);

CREATE TABLE [dbo].[tbl_Cache_Datasource] (
    Id int not null identity(1,1) primary key,
    [DatasourceId] bigint not null,
    CacheId int not null,
    FOREIGN KEY (DatasourceId) REFERENCES tbl_Datasources(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    FOREIGN KEY (CacheId) REFERENCES tbl_Cache(Id) ON DELETE CASCADE ON UPDATE CASCADE
);
CREATE INDEX [DatasourceId-INDEX] ON [dbo].[tbl_Cache_Datasource](DatasourceId);
CREATE INDEX [CacheId-INDEX] ON [dbo].[tbl_Cache_Datasource](CacheId);

CREATE TABLE [dbo].[tbl_CustomChartsCategories] (
    Id int not null identity(1,1) primary key,
    Name nvarchar(1000),
    [date] datetime2 not null default getdate()
);

CREATE TABLE [dbo].[tbl_CustomCharts] (
    [Id] int NOT NULL IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(4000),
    Java nvarchar(max),
    Css nvarchar(max),
    Detail nvarchar(max),
    MinifyJs nvarchar(max),
    MinifyCss nvarchar(max),
    CategoryId int FOREIGN KEY REFERENCES dbo.tbl_CustomChartsCategories(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    EditDate datetime2 null,
    InsertDate datetime2 null,
    EditUser int,
    InsertUser int,
    Type int not null default 0
);

CREATE TABLE [dbo].[tbl_Comments] (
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
    CONSTRAINT FK_ChartId_Charts FOREIGN KEY (ChartId) REFERENCES dbo.tbl_Charts (Id) ON DELETE CASCADE ON UPDATE CASCADE,
    CONSTRAINT FK_DatasourceId_Datasource FOREIGN KEY (DatasourceId) REFERENCES dbo.tbl_Datasources (Id) ON DELETE CASCADE ON UPDATE CASCADE,
    CONSTRAINT FK_Owner_Users FOREIGN KEY (Owner) REFERENCES dbo.security_Users (Id) ON UPDATE NO ACTION ON DELETE SET NULL,
    CONSTRAINT FK_Edited_Users FOREIGN KEY (Edited) REFERENCES dbo.security_Users (Id),
    CONSTRAINT FK_tbl_Comments_tbl_Comments FOREIGN KEY (ParentId) REFERENCES dbo.tbl_Comments (Id) ON UPDATE NO ACTION ON DELETE NO ACTION
);
CREATE NONCLUSTERED INDEX [NonClusteredIndex-whereHash] ON [dbo].[tbl_Comments] ([WhereHash] ASC);

-- Menus and dashboards

CREATE TABLE [dbo].[tbl_MainMenus] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_tbl_MainMenus] PRIMARY KEY,
    [Name] nvarchar(1000) NULL,
    [Type] int NOT NULL DEFAULT 0,
    [Detail] nvarchar(max) NULL,
    [Parent] int NOT NULL DEFAULT 0,
    [Owner] int NULL,
    [UpdateUser] int NULL,
    [CreateDate] datetime2 NULL,
    [UpdateDate] datetime2 NULL
);

CREATE TABLE [dbo].[tbl_MenuCategories] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_tbl_MenuCategories] PRIMARY KEY,
    [MainMenuId] int NULL,
    [Name] nvarchar(1000) NULL,
    [Type] int NOT NULL DEFAULT 0,
    [Order] int NOT NULL DEFAULT 0,
    [Sign] varbinary(64) NULL,
    [Owner] int NULL,
    [UpdateUser] int NULL,
    [CreateDate] datetime2 NULL,
    [UpdateDate] datetime2 NULL,
    CONSTRAINT FK_tMenuCategory_tMainMenu FOREIGN KEY (MainMenuId) REFERENCES dbo.tbl_MainMenus (Id) ON UPDATE NO ACTION ON DELETE SET NULL
);

-- MenuCategoryId is the old single category; the categories of a menu are in tbl_Menu_MenuCategory.
CREATE TABLE [dbo].[tbl_Menus] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_tbl_Menus] PRIMARY KEY,
    [MenuCategoryId] int NOT NULL DEFAULT 0,
    [Name] nvarchar(1000) NULL,
    [Link] nvarchar(1000) NULL,
    [Type] int NULL,
    [Detail] nvarchar(max) NULL,
    [Order] int NOT NULL DEFAULT 0,
    [Owner] int NULL,
    [Sign] varbinary(64) NULL,
    [CreateDate] datetime2 NULL,
    [UpdateDate] datetime2 NULL,
    [Purpose] nvarchar(4000) NULL,
    [BusinessBranch] nvarchar(400) NULL,
    [BusinessSubBranch] nvarchar(400) NULL,
    [Analyst] int NULL,
    [Active] bit NOT NULL DEFAULT 1,
    [ShowWhenInactive] bit NOT NULL DEFAULT 0,
    [showTitleFullscreen] bit NOT NULL DEFAULT 1,
    [showTitle] bit NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[tbl_Menu_MenuCategory] (
    Id int not null identity(1,1) primary key,
    [Order] INT not null,
    [MenuId] INT not null FOREIGN KEY REFERENCES dbo.tbl_menus(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    [MenuCategoryId] INT not null FOREIGN KEY REFERENCES dbo.tbl_MenuCategories(Id) ON DELETE CASCADE ON UPDATE CASCADE
);

CREATE TABLE [dbo].[tbl_Menu_Chart] (
    [Id] int NOT NULL IDENTITY(1,1) CONSTRAINT [PK_tbl_Menu_Chart] PRIMARY KEY,
    [MenuId] int NOT NULL CONSTRAINT [FK_tbl_Menu_Chart_tbl_Menus] FOREIGN KEY REFERENCES [dbo].[tbl_Menus] ([Id]) ON DELETE CASCADE,
    [ChartId] int NOT NULL CONSTRAINT [FK_tbl_Menu_Chart_tbl_Charts] FOREIGN KEY REFERENCES [dbo].[tbl_Charts] ([Id]) ON DELETE CASCADE,
    [Detail] nvarchar(max) NULL
);

CREATE TABLE [dbo].[tbl_Messages] (
    [Id] [int] IDENTITY(1,1) NOT NULL,
    [ObjectType] [int] NOT NULL,
    [ObjectId] [int] NOT NULL,
    [Lang] [int] NOT NULL,
    [Message] [nvarchar](500) NOT NULL
);

CREATE TABLE [dbo].[tbl_PublishDashboard] (
    Id int not null identity(1,1) constraint pk_tbl_PublishDashboard primary key,
    MenuId int not null,
    UserId int not null,
    AlternateSystemUser int,
    Enable bit NOT NULL DEFAULT 0,
    Url nvarchar(1000) not null
);

CREATE TABLE [dbo].[tbl_MostRecentMenus] (
    Id int not null identity(1,1) primary key,
    MenuId int not null,
    [date] datetime2 not null default getdate(),
    [userId] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE
);

CREATE TABLE [dbo].[tbl_FavoriteMenus] (
    Id int not null identity(1,1) primary key,
    MenuId int not null,
    [date] datetime2 not null default getdate(),
    [userId] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE
);

CREATE TABLE [dbo].[tbl_Themes] (
    Id int not null identity(1,1) primary key,
    Name nvarchar(400),
    Detail nvarchar(max),
    [date] datetime2 not null default getdate(),
    [userId] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE
);

CREATE TABLE [dbo].[tbl_AppsLayout] (
    Id int not null identity(1,1) primary key,
    parent int,
    layout nvarchar(max)
);

CREATE TABLE [dbo].[tbl_LoginPageLogo] (
    Id int not null identity(1,1) primary key,
    Url nvarchar(1000),
    Description nvarchar(4000),
    [date] datetime2 not null default getdate(),
    [userId] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    LogoId int
);

CREATE TABLE [dbo].[tbl_custom_dashboards] (
    Id bigint not null identity(1,1) primary key,
    EditDate datetime2,
    Model nvarchar(max),
    [UserId] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    [MenuId] int FOREIGN KEY REFERENCES dbo.tbl_menus(Id) ON DELETE CASCADE ON UPDATE CASCADE
);

-- Forms

CREATE TABLE [dbo].[tbl_Forms] (
    Id int not null identity(1,1) constraint pk_Forms primary key,
    Name nvarchar(300) null,
    Detail nvarchar(max) null,
    TableName nvarchar(150) not null,
    CreateDate datetime2 not null default getdate(),
    EditedDate datetime2 not null default getdate(),
    Owner int null,
    Edited int null,
    UrlName nvarchar(500) null,
    Publish bit null,
    ColumnNameMap nvarchar(max) null,
    Sign varbinary(64) null,
    SystemType int not null default 0,
    PackageId int null
);

CREATE TABLE [dbo].[tbl_Menu_Form] (
    Id int not null identity(1,1) constraint pk_menu_form primary key,
    MenuId int not null,
    FormId int not null,
    CONSTRAINT FK_MenuId_Menus FOREIGN KEY (MenuId) REFERENCES dbo.tbl_Menus (Id) ON DELETE CASCADE,
    CONSTRAINT FK_FormId_Forms FOREIGN KEY (FormId) REFERENCES dbo.tbl_Forms (Id) ON DELETE CASCADE
);

CREATE TABLE [dbo].[tbl_PublishForm] (
    Id int not null identity(1,1) constraint pk_tbl_PublishForm primary key,
    FormId int not null,
    UserId int not null,
    AlternateSystemUser int,
    Enable bit NOT NULL DEFAULT 0,
    Url nvarchar(1000) not null
);

CREATE TABLE [dbo].[tbl_FormBackups] (
    Id bigint not null identity(1,1) primary key,
    Parent bigint,
    FormId bigint,
    Date datetime2,
    Model nvarchar(max)
);

CREATE TABLE [dbo].[tbl_Files] (
    [Id] [int] IDENTITY(1,1) NOT NULL,
    [Username] [nvarchar](500) NOT NULL,
    [FileName] [nvarchar](500) NOT NULL,
    [Data] [varbinary](max) NOT NULL,
    [GUID] [uniqueidentifier] NOT NULL,
    [DateTime] [datetime2](7) NOT NULL,
    [Type] int not null default 0,
    CONSTRAINT [PK_tbl_Files] PRIMARY KEY CLUSTERED ([Id] ASC)
);

CREATE TABLE [dbo].[tbl_FileCache] (
    Id int not null identity(1,1) primary key,
    Date datetime2(7) default getdate(),
    Username nvarchar(400),
    Name nvarchar(400),
    [Type] INT NOT NULL,
    [Data] [varbinary](max) NOT NULL,
    [GUID] [uniqueidentifier] NOT NULL default newid()
);

-- Logs, sessions, notifications

CREATE TABLE [dbo].[tbl_Logs] (
    [Id] int NOT NULL IDENTITY(1,1) PRIMARY KEY,
    Username nvarchar(200),
    ClientIp nvarchar(100),
    ClientAgent nvarchar(4000),
    EntityType nvarchar(100),
    Operation nvarchar(100),
    ResultCode nvarchar(100),
    Detail nvarchar(max),
    [Sign] [varbinary](64) NULL,
    [Date] date DEFAULT getdate(),
    [Time] time(3) DEFAULT convert(time(3), getdate()),
    [Subject] nvarchar(400),
    Url nvarchar(4000)
);

CREATE TABLE [dbo].[tbl_LoginHistory] (
    Id int not null identity(1,1) primary key,
    Date datetime2(7) default getdate(),
    username nvarchar(400),
    result bit,
    UserAgent nvarchar(4000),
    detail nvarchar(max),
    IP nvarchar(32),
    [Type] INT NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[tbl_TwoFactorLoginHistory] (
    Id int not null identity(1,1) primary key,
    Date datetime2(7) default getdate(),
    userId int,
    result bit,
    UserAgent nvarchar(4000),
    detail nvarchar(max),
    IP nvarchar(32),
    CONSTRAINT FK_userId_Users FOREIGN KEY (UserId) REFERENCES dbo.security_users (Id) ON DELETE CASCADE
);

CREATE TABLE [dbo].[tbl_ResetPassword] (
    Id int not null identity(1,1) primary key,
    Date datetime2(7) default getdate(),
    Password nvarchar(400),
    UserId int,
    CONSTRAINT FK_userId_tbl_ResetPassword FOREIGN KEY (UserId) REFERENCES dbo.security_users (Id) ON DELETE CASCADE
);

CREATE TABLE [dbo].[tbl_OnlineUsers] (
    [UserId] [int] NOT NULL,
    [LastLogin] [datetime] NULL,
    [LastActivity] [datetime] NULL,
    [Token] [nvarchar](32) NULL,
    Id INT NOT NULL IDENTITY(1, 1) PRIMARY KEY,
    [Agent] NVARCHAR(4000),
    [Type] INT NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[tbl_Sessions] (
    Id bigint not null identity(1,1) primary key,
    Date datetime2 not null default getdate(),
    [Type] int not null default 0,
    session nvarchar(512),
    Model nvarchar(max),
    [UserId] bigint
);

CREATE TABLE [dbo].[tbl_Authin_UserId] (
    Id bigint not null identity(1,1) primary key,
    Model nvarchar(max),
    AuthinUserId nvarchar(512),
    [UserId] bigint
);

CREATE TABLE [dbo].[tbl_Location_Ip] (
    Id int not null identity(1,1) primary key,
    [From] float not null,
    [To] float not null,
    Code nvarchar(2),
    Country nvarchar(64)
);
CREATE INDEX [From] ON [dbo].[tbl_Location_Ip]([From]);
CREATE INDEX [To] ON [dbo].[tbl_Location_Ip]([To]);
CREATE INDEX [Country] ON [dbo].[tbl_Location_Ip]([Country]);

CREATE TABLE [dbo].[tbl_DataCompare] (
    Id int not null identity(1,1) primary key,
    Date datetime2(7) default getdate(),
    LastSyncDate datetime2(7) default getdate(),
    detail nvarchar(max)
);

CREATE TABLE [dbo].[tbl_Notifications] (
    [Id] [int] IDENTITY(1,1) NOT NULL,
    [DateTime] [datetime2](7) NOT NULL,
    [UserId] [int] NOT NULL,
    [Readed] [bit] NOT NULL,
    [ChartId] [int] NOT NULL,
    [MenuId] [int] NOT NULL,
    [AlertTitle] [nvarchar](1000),
    [Content] [nvarchar](max),
    [Type] int not null default 0,
    Color NVARCHAR(10),
    CONSTRAINT [PK_tbl_Notifications] PRIMARY KEY CLUSTERED ([Id] ASC)
);

CREATE TABLE [dbo].[tbl_NotificationEvents] (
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
    CONSTRAINT NotificationEvents_FK4 FOREIGN KEY (NotificationEventId) REFERENCES dbo.tbl_NotificationEvents (Id) ON DELETE CASCADE
);

CREATE TABLE [dbo].[tbl_NotificationEvents_AlertTypes] (
    NotificationEventId int not null,
    AlertType int not null,
    CONSTRAINT PK_tbl_NotificationEvents_AlertTypes PRIMARY KEY (NotificationEventId,AlertType),
    CONSTRAINT NotificationEvents_FK3 FOREIGN KEY (NotificationEventId) REFERENCES dbo.tbl_NotificationEvents (Id) ON DELETE CASCADE
);

CREATE TABLE [dbo].[tbl_NotificationEvents_Roles] (
    NotificationEventId int not null,
    RoleId int not null,
    CONSTRAINT PK_tbl_NotificationEvents_Roles PRIMARY KEY (NotificationEventId,RoleId),
    CONSTRAINT NotificationEvents_Roles_FK FOREIGN KEY (RoleId) REFERENCES dbo.security_roles (Id) ON DELETE CASCADE,
    CONSTRAINT NotificationEvents_FK FOREIGN KEY (NotificationEventId) REFERENCES dbo.tbl_NotificationEvents (Id) ON DELETE CASCADE
);

CREATE TABLE [dbo].[tbl_NotificationEvents_Users] (
    NotificationEventId int not null,
    UserId int not null,
    CONSTRAINT PK_tbl_NotificationEvents_Users PRIMARY KEY (NotificationEventId,UserId),
    CONSTRAINT tbl_NotificationEvents_Users_FK FOREIGN KEY (UserId) REFERENCES dbo.security_users (Id) ON DELETE CASCADE,
    CONSTRAINT NotificationEvents_FK2 FOREIGN KEY (NotificationEventId) REFERENCES dbo.tbl_NotificationEvents (Id) ON DELETE CASCADE
);

-- KPIs

CREATE TABLE [dbo].[kpi_Areas] (
    Id int not null identity(1,1) primary key,
    Name nvarchar(1000),
    [Desc] nvarchar(4000),
    CreateDate datetime2,
    EditDate datetime2,
    rowOrder int not null default 0,
    [Owner] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    [EditUser] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE NO ACTION ON UPDATE NO ACTION
);

CREATE TABLE [dbo].[kpi_Kpis] (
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
    [EditUser] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE NO ACTION ON UPDATE NO ACTION,
    Detail nvarchar(max),
    Project bigint,
    Weight float,
    Aggregation nvarchar(400),
    Link int,
    DataMode nvarchar(100)
);

CREATE TABLE [dbo].[kpi_Kpi_Area] (
    Id int not null identity(1,1) primary key,
    [kpiId] int FOREIGN KEY REFERENCES dbo.kpi_Kpis(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    [AreaId] int FOREIGN KEY REFERENCES dbo.kpi_Areas(Id) ON DELETE NO ACTION ON UPDATE NO ACTION
);

CREATE TABLE [dbo].[kpi_Values] (
    Id int not null identity(1,1) primary key,
    [kpiId] int FOREIGN KEY REFERENCES dbo.kpi_Kpis(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    [Value] decimal(32,6),
    [Target] decimal(32,6),
    [Status] decimal(32,6),
    [Min] decimal(32,6),
    [Max] decimal(32,6),
    [ValueString] nvarchar(4000),
    [Date] date,
    [Time] time,
    [PersianDate] nvarchar(30)
);

CREATE TABLE [dbo].[kpi_Dimentions] (
    Id int not null identity(1,1) primary key,
    [Name] nvarchar(4000),
    [Desc] nvarchar(4000),
    CreateDate datetime2,
    EditDate datetime2,
    [Owner] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    [EditUser] int FOREIGN KEY REFERENCES dbo.security_users(Id) ON DELETE NO ACTION ON UPDATE NO ACTION
);

CREATE TABLE [dbo].[kpi_Kpi_Dimention] (
    Id int not null identity(1,1) primary key,
    [kpiId] int FOREIGN KEY REFERENCES dbo.kpi_Kpis(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    [DimentionId] int FOREIGN KEY REFERENCES dbo.kpi_Dimentions(Id) ON DELETE NO ACTION ON UPDATE NO ACTION
);

CREATE TABLE [dbo].[kpi_Projects] (
    Id bigint not null identity(1,1) primary key,
    Date datetime2 not null default getdate(),
    [Type] int not null default 0,
    Name nvarchar(400),
    Model nvarchar(max),
    [UserId] bigint
);

-- Workflows

CREATE TABLE [dbo].[wrk_Workflows] (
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
    [Owner] int,
    [EditUser] int
);

CREATE TABLE [dbo].[wrk_WorkflowInstances] (
    Id bigint not null identity(1,1) primary key,
    CreateDateTime datetime2,
    EditDateTime datetime2,
    CreateDate date,
    EditDate date,
    [Owner] int,
    [EditUser] int,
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
    FormId bigint,
    KeyValue nvarchar(max)
);

CREATE TABLE [dbo].[wrk_WorkflowInstancesHistory] (
    Id bigint not null identity(1,1) primary key,
    CreateDateTime datetime2,
    SeenDateTime datetime2,
    CreateDate date,
    SeenDate date,
    [EditUser] int,
    [ProcessId] bigint,
    [ProcessInsanceId] bigint,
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

CREATE TABLE [dbo].[wrk_WorkflowAssignees] (
    Id bigint not null identity(1,1) primary key,
    [UserId] int,
    [InstanceId] bigint FOREIGN KEY REFERENCES dbo.wrk_WorkflowInstances(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    SeenDateTime datetime2,
    SeenDate date,
    Action int,
    State nvarchar(400)
);

CREATE TABLE [dbo].[wrk_WorkflowInitiators] (
    Id bigint not null identity(1,1) primary key,
    [ProcessId] bigint FOREIGN KEY REFERENCES dbo.wrk_Workflows(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    [UserId] int,
    [RoleId] int
);

CREATE TABLE [dbo].[wrk_WorkflowStateNames] (
    Id bigint not null identity(1,1) primary key,
    [ProcessId] bigint FOREIGN KEY REFERENCES dbo.wrk_Workflows(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    TaskId nvarchar(100),
    TaskName nvarchar(100)
);
GO

-- The calendar table dsc_Time_Datasource is created and filled by the code
-- (DataSources.createTimeTableIfNeed) the first time it is needed. The view joins it, and a view
-- can only be created over an existing table, so an empty one stands in while the view is created
-- and is dropped again afterwards.
CREATE TABLE [dbo].[dsc_Time_Datasource] (
    Miladi date,
    MiladiString nvarchar(20),
    [Shamsi-yyyy] nvarchar(20),
    [Shamsi-yy] nvarchar(20),
    ShamsiYear nvarchar(20),
    ShamsiMonth int,
    ShamsiMonthName nvarchar(100),
    ShamsiDayOfMonth int,
    ShamsiDayOfWeek int,
    ShamsiDayOfYear int,
    ShamsiWeekOfYear int,
    ShamsiSeason int,
    ShamsiSeasonName nvarchar(100),
    ShamsiDayName nvarchar(30)
);
GO

CREATE VIEW workflow_instances_vw
AS
    SELECT
        w.Name ProcessName,
        f.Name AS formName,
        uo.Username UserOwner,
        case when uo.FirstName is null and uo.Lastname is null then uo.Username else LTRIM(RTRIM(CONCAT(uo.FirstName , ' ' , uo.Lastname))) end UserOwnerName,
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
GO

DROP TABLE [dbo].[dsc_Time_Datasource];
GO

-- Rows the upgrade steps insert (system menus, menu categories, their captions in tbl_Messages, menu
-- links, the logs data source), in the order the steps run and in the steps' own T-SQL, with the
-- UPDATE/DELETE statements of later steps that change them. Left out: inserts that only copy,
-- convert or re-sign existing rows (none exist here) and the IP locations of step 101 (read from
-- the host's assets/locations.txt, see README).

-- Rows the steps point at but no step creates: main menu 3 (steps 65 and 154 put their categories
-- in it) and the menu categories of type 1, 2 and 5 (found by type from step 61 on), placed in
-- main menu 3 beside the categories the steps add.
SET IDENTITY_INSERT [dbo].[tbl_MainMenus] ON;
INSERT INTO [dbo].[tbl_MainMenus] ([Id], [Type]) VALUES (3, 1);
SET IDENTITY_INSERT [dbo].[tbl_MainMenus] OFF;
INSERT INTO [dbo].[tbl_MenuCategories] ([MainMenuId], [Type]) VALUES (3, 1);
INSERT INTO [dbo].[tbl_MenuCategories] ([MainMenuId], [Type]) VALUES (3, 2);
INSERT INTO [dbo].[tbl_MenuCategories] ([MainMenuId], [Type]) VALUES (3, 5);

-- step 61 (UpdateDatabase.OnUpgrade.cs, onUpgrade)
Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(
    (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 2), N'همگام‌سازی متغیرهای کاربری', 'syncUserVariablesList', 11, null,0,null);
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=11 and link='syncUserVariablesList'), 0, N'همگام‌سازی متغیرهای کاربری');
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=11 and link='syncUserVariablesList'), 1, N'Sync User''s Variables');

-- step 65 (UpdateDatabase.OnUpgrade.cs, onUpgrade)
INSERT INTO [dbo].[tbl_MenuCategories] ( [MainMenuId], [Name], [Type]) VALUES (3, N'فرم‌ها', 6);
INSERT INTO [dbo].[tbl_Messages] ( [ObjectType], [ObjectId], [Lang], [Message]) VALUES (1, (select top 1 Id from tbl_MenuCategories where [Type] = 6) , 0, N'فرم‌ها');
INSERT INTO [dbo].[tbl_Messages] ( [ObjectType], [ObjectId], [Lang], [Message]) VALUES (1, (select top 1 Id from tbl_MenuCategories where [Type] = 6) , 1, N'Forms');
INSERT INTO[dbo].[tbl_Menus] ( [MenuCategoryId], [Name], [Link], [Type], [Detail]) VALUES( (select top 1 Id from tbl_MenuCategories where [Type] = 6), N'فرم‌ها', N'forms/list', 12, NULL);
INSERT INTO [dbo].[tbl_Messages] ( [ObjectType], [ObjectId], [Lang], [Message]) VALUES (0, (select top 1 Id from tbl_Menus where [Type] = 12) , 0, N'فرم‌ها');
INSERT INTO [dbo].[tbl_Messages] ( [ObjectType], [ObjectId], [Lang], [Message]) VALUES (0, (select top 1 Id from tbl_Menus where [Type] = 12) , 1, N'Forms');
UPDATE [dbo].[tbl_MenuCategories] set [Order] = 1000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 1);
UPDATE [dbo].[tbl_MenuCategories] set [Order] = 2000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 2);
UPDATE [dbo].[tbl_MenuCategories] set [Order] = 3000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 6);
UPDATE [dbo].[tbl_MenuCategories] set [Order] = 4000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 4);
UPDATE [dbo].[tbl_MenuCategories] set [Order] = 5000 Where [Id] = (select top 1 Id from tbl_MenuCategories where [Type] = 5);

-- step 79 (UpdateDatabase.Version79.cs)
Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(
    (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 5), N'ممیزی', 'logs', 7, null,0,null);
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=7 and link='logs'), 0, N'ممیزی');
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=7 and link='logs'), 1, N'Logs');

-- step 82 (UpdateDatabase.Version82.cs)
Delete from dbo.tbl_messages where  [ObjectType] = 0 and [ObjectId] = 2169 and [Lang] = 1;
Insert into dbo.tbl_messages ([ObjectType], [ObjectId], [Lang], [Message]) Values (0, 2169, 1, N'Datasource Relations');

-- step 86 (UpdateDatabase.Version86.cs)
Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(
    (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 1), N'آپلود نمودار جدید', 'upload_chart', 13, null,0,null);
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=13 and link='upload_chart'), 0, N'آپلود نمودار جدید');
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=13 and link='upload_chart'), 1, N'Upload Chart');
UPDATE [dbo].[tbl_Menus] set [type] = 14 where Link = 'logs';

-- step 89 (UpdateDatabase.Version89.cs)
-- @schema written out as the step computes it on a fresh database: DataTable.WriteXml of GetSchemaTable() for tbl_logs (no Url column before step 137).
INSERT INTO [dbo].[tbl_datasources] ([Name],[Type],[AutoReresh],[LastRefresh],[Detail],[TableName]
,[Schema],[UniqueId],[PackageId],[Trash],[Owner],[Schedule],[SystemType],[Version])
VALUES (N'Logs', 2, 2147483647, getDate(), null, 'tbl_logs', N'<DocumentElement>
  <SchemaTable>
    <ColumnName>Id</ColumnName>
    <ColumnOrdinal>0</ColumnOrdinal>
    <ColumnSize>4</ColumnSize>
    <NumericPrecision>10</NumericPrecision>
    <NumericScale>255</NumericScale>
    <IsUnique>false</IsUnique>
    <BaseColumnName>Id</BaseColumnName>
    <DataType>System.Int32, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</DataType>
    <AllowDBNull>false</AllowDBNull>
    <ProviderType>8</ProviderType>
    <IsIdentity>true</IsIdentity>
    <IsAutoIncrement>true</IsAutoIncrement>
    <IsRowVersion>false</IsRowVersion>
    <IsLong>false</IsLong>
    <IsReadOnly>true</IsReadOnly>
    <ProviderSpecificDataType>System.Data.SqlTypes.SqlInt32, System.Data, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</ProviderSpecificDataType>
    <DataTypeName>int</DataTypeName>
    <NonVersionedProviderType>8</NonVersionedProviderType>
    <IsColumnSet>false</IsColumnSet>
  </SchemaTable>
  <SchemaTable>
    <ColumnName>Username</ColumnName>
    <ColumnOrdinal>1</ColumnOrdinal>
    <ColumnSize>200</ColumnSize>
    <NumericPrecision>255</NumericPrecision>
    <NumericScale>255</NumericScale>
    <IsUnique>false</IsUnique>
    <BaseColumnName>Username</BaseColumnName>
    <DataType>System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</DataType>
    <AllowDBNull>true</AllowDBNull>
    <ProviderType>12</ProviderType>
    <IsIdentity>false</IsIdentity>
    <IsAutoIncrement>false</IsAutoIncrement>
    <IsRowVersion>false</IsRowVersion>
    <IsLong>false</IsLong>
    <IsReadOnly>false</IsReadOnly>
    <ProviderSpecificDataType>System.Data.SqlTypes.SqlString, System.Data, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</ProviderSpecificDataType>
    <DataTypeName>nvarchar</DataTypeName>
    <NonVersionedProviderType>12</NonVersionedProviderType>
    <IsColumnSet>false</IsColumnSet>
  </SchemaTable>
  <SchemaTable>
    <ColumnName>ClientIp</ColumnName>
    <ColumnOrdinal>2</ColumnOrdinal>
    <ColumnSize>100</ColumnSize>
    <NumericPrecision>255</NumericPrecision>
    <NumericScale>255</NumericScale>
    <IsUnique>false</IsUnique>
    <BaseColumnName>ClientIp</BaseColumnName>
    <DataType>System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</DataType>
    <AllowDBNull>true</AllowDBNull>
    <ProviderType>12</ProviderType>
    <IsIdentity>false</IsIdentity>
    <IsAutoIncrement>false</IsAutoIncrement>
    <IsRowVersion>false</IsRowVersion>
    <IsLong>false</IsLong>
    <IsReadOnly>false</IsReadOnly>
    <ProviderSpecificDataType>System.Data.SqlTypes.SqlString, System.Data, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</ProviderSpecificDataType>
    <DataTypeName>nvarchar</DataTypeName>
    <NonVersionedProviderType>12</NonVersionedProviderType>
    <IsColumnSet>false</IsColumnSet>
  </SchemaTable>
  <SchemaTable>
    <ColumnName>ClientAgent</ColumnName>
    <ColumnOrdinal>3</ColumnOrdinal>
    <ColumnSize>4000</ColumnSize>
    <NumericPrecision>255</NumericPrecision>
    <NumericScale>255</NumericScale>
    <IsUnique>false</IsUnique>
    <BaseColumnName>ClientAgent</BaseColumnName>
    <DataType>System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</DataType>
    <AllowDBNull>true</AllowDBNull>
    <ProviderType>12</ProviderType>
    <IsIdentity>false</IsIdentity>
    <IsAutoIncrement>false</IsAutoIncrement>
    <IsRowVersion>false</IsRowVersion>
    <IsLong>false</IsLong>
    <IsReadOnly>false</IsReadOnly>
    <ProviderSpecificDataType>System.Data.SqlTypes.SqlString, System.Data, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</ProviderSpecificDataType>
    <DataTypeName>nvarchar</DataTypeName>
    <NonVersionedProviderType>12</NonVersionedProviderType>
    <IsColumnSet>false</IsColumnSet>
  </SchemaTable>
  <SchemaTable>
    <ColumnName>EntityType</ColumnName>
    <ColumnOrdinal>4</ColumnOrdinal>
    <ColumnSize>100</ColumnSize>
    <NumericPrecision>255</NumericPrecision>
    <NumericScale>255</NumericScale>
    <IsUnique>false</IsUnique>
    <BaseColumnName>EntityType</BaseColumnName>
    <DataType>System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</DataType>
    <AllowDBNull>true</AllowDBNull>
    <ProviderType>12</ProviderType>
    <IsIdentity>false</IsIdentity>
    <IsAutoIncrement>false</IsAutoIncrement>
    <IsRowVersion>false</IsRowVersion>
    <IsLong>false</IsLong>
    <IsReadOnly>false</IsReadOnly>
    <ProviderSpecificDataType>System.Data.SqlTypes.SqlString, System.Data, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</ProviderSpecificDataType>
    <DataTypeName>nvarchar</DataTypeName>
    <NonVersionedProviderType>12</NonVersionedProviderType>
    <IsColumnSet>false</IsColumnSet>
  </SchemaTable>
  <SchemaTable>
    <ColumnName>Operation</ColumnName>
    <ColumnOrdinal>5</ColumnOrdinal>
    <ColumnSize>100</ColumnSize>
    <NumericPrecision>255</NumericPrecision>
    <NumericScale>255</NumericScale>
    <IsUnique>false</IsUnique>
    <BaseColumnName>Operation</BaseColumnName>
    <DataType>System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</DataType>
    <AllowDBNull>true</AllowDBNull>
    <ProviderType>12</ProviderType>
    <IsIdentity>false</IsIdentity>
    <IsAutoIncrement>false</IsAutoIncrement>
    <IsRowVersion>false</IsRowVersion>
    <IsLong>false</IsLong>
    <IsReadOnly>false</IsReadOnly>
    <ProviderSpecificDataType>System.Data.SqlTypes.SqlString, System.Data, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</ProviderSpecificDataType>
    <DataTypeName>nvarchar</DataTypeName>
    <NonVersionedProviderType>12</NonVersionedProviderType>
    <IsColumnSet>false</IsColumnSet>
  </SchemaTable>
  <SchemaTable>
    <ColumnName>ResultCode</ColumnName>
    <ColumnOrdinal>6</ColumnOrdinal>
    <ColumnSize>100</ColumnSize>
    <NumericPrecision>255</NumericPrecision>
    <NumericScale>255</NumericScale>
    <IsUnique>false</IsUnique>
    <BaseColumnName>ResultCode</BaseColumnName>
    <DataType>System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</DataType>
    <AllowDBNull>true</AllowDBNull>
    <ProviderType>12</ProviderType>
    <IsIdentity>false</IsIdentity>
    <IsAutoIncrement>false</IsAutoIncrement>
    <IsRowVersion>false</IsRowVersion>
    <IsLong>false</IsLong>
    <IsReadOnly>false</IsReadOnly>
    <ProviderSpecificDataType>System.Data.SqlTypes.SqlString, System.Data, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</ProviderSpecificDataType>
    <DataTypeName>nvarchar</DataTypeName>
    <NonVersionedProviderType>12</NonVersionedProviderType>
    <IsColumnSet>false</IsColumnSet>
  </SchemaTable>
  <SchemaTable>
    <ColumnName>Detail</ColumnName>
    <ColumnOrdinal>7</ColumnOrdinal>
    <ColumnSize>2147483647</ColumnSize>
    <NumericPrecision>255</NumericPrecision>
    <NumericScale>255</NumericScale>
    <IsUnique>false</IsUnique>
    <BaseColumnName>Detail</BaseColumnName>
    <DataType>System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</DataType>
    <AllowDBNull>true</AllowDBNull>
    <ProviderType>12</ProviderType>
    <IsIdentity>false</IsIdentity>
    <IsAutoIncrement>false</IsAutoIncrement>
    <IsRowVersion>false</IsRowVersion>
    <IsLong>true</IsLong>
    <IsReadOnly>false</IsReadOnly>
    <ProviderSpecificDataType>System.Data.SqlTypes.SqlString, System.Data, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</ProviderSpecificDataType>
    <DataTypeName>nvarchar</DataTypeName>
    <NonVersionedProviderType>12</NonVersionedProviderType>
    <IsColumnSet>false</IsColumnSet>
  </SchemaTable>
  <SchemaTable>
    <ColumnName>Sign</ColumnName>
    <ColumnOrdinal>8</ColumnOrdinal>
    <ColumnSize>64</ColumnSize>
    <NumericPrecision>255</NumericPrecision>
    <NumericScale>255</NumericScale>
    <IsUnique>false</IsUnique>
    <BaseColumnName>Sign</BaseColumnName>
    <DataType>System.Byte[], mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</DataType>
    <AllowDBNull>true</AllowDBNull>
    <ProviderType>21</ProviderType>
    <IsIdentity>false</IsIdentity>
    <IsAutoIncrement>false</IsAutoIncrement>
    <IsRowVersion>false</IsRowVersion>
    <IsLong>false</IsLong>
    <IsReadOnly>false</IsReadOnly>
    <ProviderSpecificDataType>System.Data.SqlTypes.SqlBinary, System.Data, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</ProviderSpecificDataType>
    <DataTypeName>varbinary</DataTypeName>
    <NonVersionedProviderType>21</NonVersionedProviderType>
    <IsColumnSet>false</IsColumnSet>
  </SchemaTable>
  <SchemaTable>
    <ColumnName>Date</ColumnName>
    <ColumnOrdinal>9</ColumnOrdinal>
    <ColumnSize>3</ColumnSize>
    <NumericPrecision>255</NumericPrecision>
    <NumericScale>255</NumericScale>
    <IsUnique>false</IsUnique>
    <BaseColumnName>Date</BaseColumnName>
    <DataType>System.DateTime, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</DataType>
    <AllowDBNull>true</AllowDBNull>
    <ProviderType>31</ProviderType>
    <IsIdentity>false</IsIdentity>
    <IsAutoIncrement>false</IsAutoIncrement>
    <IsRowVersion>false</IsRowVersion>
    <IsLong>false</IsLong>
    <IsReadOnly>false</IsReadOnly>
    <ProviderSpecificDataType>System.DateTime, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</ProviderSpecificDataType>
    <DataTypeName>date</DataTypeName>
    <NonVersionedProviderType>31</NonVersionedProviderType>
    <IsColumnSet>false</IsColumnSet>
  </SchemaTable>
  <SchemaTable>
    <ColumnName>Time</ColumnName>
    <ColumnOrdinal>10</ColumnOrdinal>
    <ColumnSize>4</ColumnSize>
    <NumericPrecision>255</NumericPrecision>
    <NumericScale>3</NumericScale>
    <IsUnique>false</IsUnique>
    <BaseColumnName>Time</BaseColumnName>
    <DataType>System.TimeSpan, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</DataType>
    <AllowDBNull>true</AllowDBNull>
    <ProviderType>32</ProviderType>
    <IsIdentity>false</IsIdentity>
    <IsAutoIncrement>false</IsAutoIncrement>
    <IsRowVersion>false</IsRowVersion>
    <IsLong>false</IsLong>
    <IsReadOnly>false</IsReadOnly>
    <ProviderSpecificDataType>System.TimeSpan, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</ProviderSpecificDataType>
    <DataTypeName>time</DataTypeName>
    <NonVersionedProviderType>32</NonVersionedProviderType>
    <IsColumnSet>false</IsColumnSet>
  </SchemaTable>
  <SchemaTable>
    <ColumnName>Subject</ColumnName>
    <ColumnOrdinal>11</ColumnOrdinal>
    <ColumnSize>400</ColumnSize>
    <NumericPrecision>255</NumericPrecision>
    <NumericScale>255</NumericScale>
    <IsUnique>false</IsUnique>
    <BaseColumnName>Subject</BaseColumnName>
    <DataType>System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</DataType>
    <AllowDBNull>true</AllowDBNull>
    <ProviderType>12</ProviderType>
    <IsIdentity>false</IsIdentity>
    <IsAutoIncrement>false</IsAutoIncrement>
    <IsRowVersion>false</IsRowVersion>
    <IsLong>false</IsLong>
    <IsReadOnly>false</IsReadOnly>
    <ProviderSpecificDataType>System.Data.SqlTypes.SqlString, System.Data, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</ProviderSpecificDataType>
    <DataTypeName>nvarchar</DataTypeName>
    <NonVersionedProviderType>12</NonVersionedProviderType>
    <IsColumnSet>false</IsColumnSet>
  </SchemaTable>
</DocumentElement>',
cast(NEWID() as nvarchar(200)), null,0, null, null, 1, 1);

-- step 90 (UpdateDatabase.Version90.cs)
update [dbo].[tbl_datasources] SET [SystemType]= 4 where [TableName] = 'tbl_logs';

-- step 110 (UpdateDatabase.Versions105To121And139To147.cs)
Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(
    (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 1), N'صفحه‌های داشبورد', 'dashboards', 15, null,0,null);
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=15 and link='dashboards'), 0, N'صفحه‌های داشبورد');
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=15 and link='dashboards'), 1, N'Dashboards');

-- step 113 (UpdateDatabase.Versions105To121And139To147.cs)
Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(
    (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 5), N'مدیریت پوسته‌ها', 'themes', 16, null,0,null);
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=16 and link='themes'), 0, N'مدیریت پوسته‌ها');
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=16 and link='themes'), 1, N'Themese');

-- step 122 (UpdateDatabase.Versions68To74And122To138.cs)
Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(
    (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 5), N'مدیریت اعلان‌ها', 'eventNotifications', 17, null,0,null);
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=17 and link='eventNotifications'), 0, N'مدیریت اعلان‌ها');
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=17 and link='eventNotifications'), 1, N'Event Notifications');

-- step 127 (UpdateDatabase.Versions68To74And122To138.cs)
INSERT INTO [tbl_Menu_MenuCategory] (MenuId, MenuCategoryId, [order])
select Id, menuCategoryId, [order] from tbl_Menus;

-- step 129 (UpdateDatabase.Versions68To74And122To138.cs)
update dbo.tbl_datasources set systemType = 6 where systemType=4 and name <>'logs';

-- step 132 (UpdateDatabase.Versions68To74And122To138.cs)
Insert Into [dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(0, N'مدیریت متغیرهای کاربری', 'userVariables', 18, null,0,null);
Insert Into [dbo].[tbl_Menu_MenuCategory] (MenuId, [MenuCategoryId], [Order]) values(((select top 1 Id from [dbo].[tbl_Menus] where [type]=18 and link='userVariables')), (select top 1 Id from [dbo].[tbl_MenuCategories] where [type] = 2), 0);
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=18 and link='userVariables'), 0, N'مدیریت متغیرهای کاربری');
Insert Into [dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values (0, (select top 1 Id from [dbo].[tbl_Menus] where [type]=18 and link='userVariables'), 1, N'User Variables');

-- step 154 (UpdateDatabase.Versions147To159.cs)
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
Insert Into[dbo].[tbl_Menus] ([MenuCategoryId],[Name],[Link],[Type],[Detail],[Order],[Owner]) values(0, N'مدیریت شاخص‌ها', 'bsc/projects', 20, null, 0, null);
Insert Into[dbo].[tbl_Menu_MenuCategory] (MenuId, [MenuCategoryId], [Order]) values(((select top 1 Id from[dbo].[tbl_Menus] where[type] = 20 and link = 'bsc/projects')), (select top 1 Id from[dbo].[tbl_MenuCategories] where [type] = 7), 0);
Insert Into[dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values(0, (select top 1 Id from[dbo].[tbl_Menus] where[type] = 20 and link = 'bsc/projects'), 0, N'مدیریت شاخص‌ها');
Insert Into[dbo].[tbl_Messages] ([ObjectType],[ObjectId],[Lang],[Message]) values(0, (select top 1 Id from[dbo].[tbl_Menus] where[type] = 20 and link = 'bsc/projects'), 1, N'Kpi Management');
GO

-- Schema version 159 (UpdateDatabase.version). AppVersion 0, the value step 134 gives the column, so
-- that UpdateDatabase.UpdateAppVersion() runs AppVersion_1 (the sample form) on this database.
INSERT INTO [dbo].[tbl_Version] ([version], [AppVersion]) VALUES (159, 0);
GO
