/*
 * Maps the classes of the EDMs namespace onto the application database through Entity Framework 6.
 * The static constructor turns off EF's database initialization. The instance constructor binds to
 * a named connection string. OnModelCreating sets table naming, the DateTime column type,
 * composite keys, join tables and the relationships whose foreign keys or navigations EF could not
 * pair up by convention. Each DbSet property exposes one table for LINQ queries and change
 * tracking. By default EF builds the model from OnModelCreating once per context type and
 * AppDomain and caches it, so edits here take effect only in a new process.
 */
namespace EDMs
{
    using System;
    using System.Data.Entity;
    using System.Data.Entity.ModelConfiguration.Conventions;

    /// <summary>
    /// The application database. The default constructor reads the connection string named
    /// DashboardAppDataEntities from the host's config file (connectionStrings section). The
    /// schema is created by schema.sql and upgraded by BLL.Process.UpdateDatabase, never by EF.
    /// </summary>
    public partial class DashboardAppDataEntities : DbContext
    {
        /// <summary>
        /// Runs once, before the first instance is created, so the initializer below is in place
        /// before any context touches the database.
        /// </summary>
        static DashboardAppDataEntities()
        {
            // A null initializer means EF never creates the database or checks it against the
            // model on first use. Without this, EF's default create-if-missing initializer would
            // run when the first context opens.
            Database.SetInitializer<DashboardAppDataEntities>(null);
        }

        /// <summary>
        /// The "name=" form makes EF throw when the config has no entry with that name. Without it,
        /// a missing entry would be read by convention as a database name.
        /// </summary>
        public DashboardAppDataEntities()
            : base("name=DashboardAppDataEntities")
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Tables take exactly the class names; for example, class tbl_Menu_Chart maps to table
            // tbl_Menu_Chart, not to a pluralized form of it.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // Maps DateTime properties to datetime2 instead of EF's default datetime. Otherwise an
            // unset non-nullable value such as DateTime.MinValue would fail at save, because it is
            // outside datetime's range.
            modelBuilder.Properties<DateTime>().Configure(c => c.HasColumnType("datetime2"));

            // Many-to-many with no class for the join table. Adding or removing an item in either
            // collection inserts or deletes a row of tbl_DataSource_Chart, with ChartId holding
            // the chart's Id and DatasourceNewId holding the data source's Id.
            modelBuilder.Entity<tbl_Charts>()
                .HasMany(e => e.tbl_DataSources)
                .WithMany(e => e.tbl_Charts)
                .Map(m => m.ToTable("tbl_DataSource_Chart").MapLeftKey("ChartId").MapRightKey("DatasourceNewId"));
            // Each tbl_Menu_Chart row must belong to one chart through ChartId, and both ends are
            // navigable.
            modelBuilder.Entity<tbl_Charts>()
                .HasMany(e => e.tbl_Menu_Chart)
                .WithRequired(e => e.tbl_Charts)
                .HasForeignKey(e => e.ChartId);
            // WithMany() without a lambda means tbl_Menus has no collection of chart links. The
            // link is reachable only from the tbl_Menu_Chart row.
            modelBuilder.Entity<tbl_Menu_Chart>()
                .HasRequired(e => e.tbl_Menus)
                .WithMany()
                .HasForeignKey(e => e.MenuId);

            // A partition row cannot exist without its data source, and it has no navigation back
            // to it.
            modelBuilder.Entity<tbl_DataSources>()
                .HasMany(e => e.tbl_Partitions)
                .WithRequired()
                .HasForeignKey(e => e.DataSourceId);
            // One row per data source and partition index. For example, partitions 0 and 1 of data
            // source 5 are two rows, while a second (5, 0) row conflicts with the first.
            modelBuilder.Entity<tbl_Partitions>()
                .HasKey(e => new { e.DataSourceId, e.PartitionIndex });

            // Role membership is stored only in security_UsersInRoles; changing either collection
            // adds or removes rows there.
            modelBuilder.Entity<security_Users>()
                .HasMany(e => e.security_Roles)
                .WithMany(e => e.security_Users)
                .Map(m => m.ToTable("security_UsersInRoles").MapLeftKey("UserId").MapRightKey("RoleId"));
            // Each grant belongs to exactly one role through RoleId.
            modelBuilder.Entity<security_Roles>()
                .HasMany(e => e.security_PermissionsInRoles)
                .WithRequired()
                .HasForeignKey(e => e.RoleId);
            // Each role-admin row belongs to exactly one role through RoleId.
            modelBuilder.Entity<security_Roles>()
                .HasMany(e => e.security_RoleAdmins)
                .WithRequired()
                .HasForeignKey(e => e.RoleId);

            // Links menus to categories through tbl_Menu_MenuCategory rows, so one menu can appear
            // in several categories.
            modelBuilder.Entity<tbl_Menus>()
                .HasMany(e => e.tbl_Menu_MenuCategory)
                .WithRequired(e => e.tbl_Menus)
                .HasForeignKey(e => e.MenuId);
            // A category has no back-collection of its menu links.
            modelBuilder.Entity<tbl_Menu_MenuCategory>()
                .HasRequired(e => e.tbl_MenuCategories)
                .WithMany()
                .HasForeignKey(e => e.MenuCategoryId);
            // Optional because MainMenuId is nullable; a category with null MainMenuId has no main
            // menu.
            modelBuilder.Entity<tbl_MenuCategories>()
                .HasOptional(e => e.tbl_MainMenus)
                .WithMany()
                .HasForeignKey(e => e.MainMenuId);

            // Event types and alert types of an event live in child tables that require an event.
            modelBuilder.Entity<tbl_NotificationEvents>()
                .HasMany(e => e.tbl_NotificationEvents_EventsTypes)
                .WithRequired()
                .HasForeignKey(e => e.NotificationEventId);
            // These rows have no Id; the pair is the key, so an event holds each event type at
            // most once.
            modelBuilder.Entity<tbl_NotificationEvents_EventsTypes>()
                .HasKey(e => new { e.NotificationEventId, e.EventType });
            modelBuilder.Entity<tbl_NotificationEvents>()
                .HasMany(e => e.tbl_NotificationEvents_AlertTypes)
                .WithRequired()
                .HasForeignKey(e => e.NotificationEventId);
            // Same rule for alert types: at most one row per event and alert type.
            modelBuilder.Entity<tbl_NotificationEvents_AlertTypes>()
                .HasKey(e => new { e.NotificationEventId, e.AlertType });
            // Recipient roles and users are join tables navigable only from the event; roles and
            // users have no collection of events.
            modelBuilder.Entity<tbl_NotificationEvents>()
                .HasMany(e => e.security_Roles)
                .WithMany()
                .Map(m => m.ToTable("tbl_NotificationEvents_Roles").MapLeftKey("NotificationEventId").MapRightKey("RoleId"));
            modelBuilder.Entity<tbl_NotificationEvents>()
                .HasMany(e => e.security_Users)
                .WithMany()
                .Map(m => m.ToTable("tbl_NotificationEvents_Users").MapLeftKey("NotificationEventId").MapRightKey("UserId"));

            // Owner is nullable, so a comment may have no user. The navigation for it is
            // security_Users1.
            modelBuilder.Entity<tbl_Comments>()
                .HasOptional(e => e.security_Users1)
                .WithMany()
                .HasForeignKey(e => e.Owner);
            // Self-reference: a reply's ParentId points at its parent comment, and tbl_Comments1
            // holds the direct replies. A null ParentId marks a top-level comment.
            modelBuilder.Entity<tbl_Comments>()
                .HasMany(e => e.tbl_Comments1)
                .WithOptional()
                .HasForeignKey(e => e.ParentId);

            // Initiators point to a workflow through the nullable ProcessId, so an initiator row
            // may belong to none.
            modelBuilder.Entity<wrk_Workflows>()
                .HasMany(e => e.wrk_WorkflowInitiators)
                .WithOptional()
                .HasForeignKey(e => e.ProcessId);

            // The key is the version property itself. None makes EF send the value on insert,
            // where a numeric single key would otherwise be taken as database-generated and left
            // out.
            modelBuilder.Entity<tbl_Version>()
                .HasKey(e => e.version)
                .Property(e => e.version).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
        }

        /// <summary>
        /// DbContext assigns every DbSet property that has a public setter when it is constructed,
        /// so none of these is null. These sets, together with the relationships above, decide
        /// which classes EF maps.
        /// </summary>
        public virtual DbSet<tbl_DataSources> tbl_DataSources { get; set; }
        public virtual DbSet<tbl_Charts> tbl_Charts { get; set; }
        public virtual DbSet<security_Users> security_Users { get; set; }
        public virtual DbSet<security_Roles> security_Roles { get; set; }
        public virtual DbSet<security_PermissionsInRoles> security_PermissionsInRoles { get; set; }
        public virtual DbSet<security_RoleAdmins> security_RoleAdmins { get; set; }
        public virtual DbSet<tbl_Menus> tbl_Menus { get; set; }
        public virtual DbSet<tbl_MenuCategories> tbl_MenuCategories { get; set; }
        public virtual DbSet<tbl_MainMenus> tbl_MainMenus { get; set; }
        public virtual DbSet<tbl_Menu_MenuCategory> tbl_Menu_MenuCategory { get; set; }
        public virtual DbSet<tbl_Menu_Chart> tbl_Menu_Chart { get; set; }
        public virtual DbSet<tbl_Menu_Form> tbl_Menu_Form { get; set; }
        public virtual DbSet<tbl_Forms> tbl_Forms { get; set; }
        public virtual DbSet<tbl_DatasourceInterRelation> tbl_DatasourceInterRelation { get; set; }
        public virtual DbSet<tbl_DatasourceInterRelationMeta> tbl_DatasourceInterRelationMeta { get; set; }
        public virtual DbSet<tbl_Messages> tbl_Messages { get; set; }
        public virtual DbSet<tbl_IntervalFetchHistory> tbl_IntervalFetchHistory { get; set; }
        public virtual DbSet<tbl_Settings> tbl_Settings { get; set; }
        public virtual DbSet<tbl_Packages> tbl_Packages { get; set; }
        public virtual DbSet<tbl_OnlineUsers> tbl_OnlineUsers { get; set; }
        public virtual DbSet<tbl_Logs> tbl_Logs { get; set; }
        public virtual DbSet<tbl_OlapCalculatedColumn> tbl_OlapCalculatedColumn { get; set; }
        public virtual DbSet<tbl_OlapCalculatedTables> tbl_OlapCalculatedTables { get; set; }
        public virtual DbSet<tbl_Partitions> tbl_Partitions { get; set; }
        public virtual DbSet<tbl_NotificationEvents> tbl_NotificationEvents { get; set; }
        public virtual DbSet<tbl_NotificationEvents_EventsTypes> tbl_NotificationEvents_EventsTypes { get; set; }
        public virtual DbSet<tbl_NotificationEvents_AlertTypes> tbl_NotificationEvents_AlertTypes { get; set; }
        public virtual DbSet<tbl_Notifications> tbl_Notifications { get; set; }
        public virtual DbSet<tbl_Comments> tbl_Comments { get; set; }
        public virtual DbSet<tbl_GlobalVariables> tbl_GlobalVariables { get; set; }
        public virtual DbSet<tbl_Alerts> tbl_Alerts { get; set; }
        public virtual DbSet<tbl_Files> tbl_Files { get; set; }
        public virtual DbSet<tbl_License> tbl_License { get; set; }
        public virtual DbSet<tbl_LoginHistory> tbl_LoginHistory { get; set; }
        public virtual DbSet<tbl_TwoFactorLoginHistory> tbl_TwoFactorLoginHistory { get; set; }
        public virtual DbSet<tbl_ResetPassword> tbl_ResetPassword { get; set; }
        public virtual DbSet<tbl_Location_Ip> tbl_Location_Ip { get; set; }
        public virtual DbSet<tbl_PublishDashboard> tbl_PublishDashboard { get; set; }
        public virtual DbSet<tbl_Themes> tbl_Themes { get; set; }
        /// <summary>
        /// tbl_Versions and tbl_Version are separate entities on separate tables.
        /// </summary>
        public virtual DbSet<tbl_Versions> tbl_Versions { get; set; }
        public virtual DbSet<tbl_Version> tbl_Version { get; set; }
        public virtual DbSet<wrk_Workflows> wrk_Workflows { get; set; }
        public virtual DbSet<wrk_WorkflowInstances> wrk_WorkflowInstances { get; set; }
        public virtual DbSet<wrk_WorkflowInstancesHistory> wrk_WorkflowInstancesHistory { get; set; }
        public virtual DbSet<wrk_WorkflowAssignees> wrk_WorkflowAssignees { get; set; }
        public virtual DbSet<wrk_WorkflowInitiators> wrk_WorkflowInitiators { get; set; }
        public virtual DbSet<wrk_WorkflowStateNames> wrk_WorkflowStateNames { get; set; }
        /// <summary>
        /// The KPI tables get no configuration above and are mapped by convention with Id as key.
        /// </summary>
        public virtual DbSet<kpi_Kpis> kpi_Kpis { get; set; }
        public virtual DbSet<kpi_Dimentions> kpi_Dimentions { get; set; }
    }
}
