/*
 * Loads a stored data source record into one flat settings object and builds provider-specific
 * connection strings from it. The id constructor opens its own DashboardAppDataEntities context
 * and looks the record up. A join record is turned into a query; any other record goes to
 * setPrameters, which decodes the Detail payload into host, credentials, query and options.
 * GetConnectionString and GetConnectionStringUID then switch on Type and read those properties,
 * passing each text value through QuoteConnectionValue. The enum and small classes below carry
 * stored option values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Script.Serialization;
using static BLL.Process.CommonUtils;
using BLL.Log;
using System.Configuration;
using BLL.Security;

namespace BLL.Process.DataSource
{
    public class DataSourceAddMsOlap
    {
        /// <summary>
        /// A missing record raises a user-facing error. Join data sources fill only Query, Id,
        /// ModelType and GlobalVariableInQuery; Name, Type, Host and credentials keep their
        /// defaults.
        /// </summary>
        public DataSourceAddMsOlap(int? DataSourceId , LogManager.RouteInfo info)
        {
            using (EDMs.DashboardAppDataEntities dc = new EDMs.DashboardAppDataEntities())
            {
                // Lazy loading is enabled for the lifetime of the context opened here, and the
                // context is disposed before the constructor returns.
                dc.Configuration.LazyLoadingEnabled = true;
                var ds = dc.tbl_DataSources.Find((long?)DataSourceId);
                if (ds == null)
                {
                    throw new UserErrorException("منبع داده\u200Cای که انتخاب کرده\u200Cاید پاک شده است");
                }

                if (ds.Type == DataSources.Types.JoinDatasource)
                {
                    var jsDetail=  new JavaScriptSerializer().Deserialize<JoinDatasourseModel>(ds.Detail);
                    // A script stored on the join definition takes precedence; only when it is
                    // null or empty is one generated by GetScript.
                    Query = string.IsNullOrEmpty(jsDetail.script) ? jsDetail.GetScript() : jsDetail.script;
                    Id = ds.Id;
                    ModelType = ds.ModelType;
                    // Global variables are recomputed from the final query text, unlike
                    // setPrameters, which copies a stored list.
                    this.GlobalVariableInQuery = DataSources.GetGloabalVariablesInQuery(Query);
                }
                else
                {
                    setPrameters(ds, info);
                }



            }
        }

        /// <summary>
        /// Takes an already loaded record, so no context is opened. A null record still fails,
        /// inside setPrameters.
        /// </summary>
        public DataSourceAddMsOlap(EDMs.tbl_DataSources ds , LogManager.RouteInfo info = null)
        {
            setPrameters(ds, info);
        }

        /// <summary>
        /// Copies the record columns and the decoded Detail fields onto this object. Missing
        /// nullable options fall back to defaults: Disable false, IsolationLevel 2 (ReadUnCommitted
        /// in the enum below), CollationDefault 1.
        /// </summary>
        void setPrameters(EDMs.tbl_DataSources ds, LogManager.RouteInfo info)
        {
            if (ds == null)
            {
                throw new SolmerioException("خطا", "منبع داده پاک شده است");
            }
            Id = ds.Id;
            Name = ds.Name;
            Type = ds.Type;

            DataSourceDetailNew detail = DataSourceDetailNew.Decode(ds.Detail);
            this.Query = detail.Query;
            this.Host = detail.Host;
            this.Port = detail.Port;
            this.Database = detail.Database;
            this.Authentication = detail.Authentication;
            this.Disable = detail.Disable ?? false;
            this.ColumnStoreIndex = detail.ColumnStoreIndex;
            this.DisableMessage = detail.DisableMessage;
            this.Username = detail.Username;
            // The stored password is decoded with the caller's route info before it is kept, so
            // Password holds the usable value that the connection builders write out.
            this.Password = Obfuscator.DeObfuscate(detail.Password , info);
            this.GlobalVariableInQuery = detail.GlobalVariableInQuery;
            this.IsolationLevel = detail.IsolationLevel ?? 2;
            this.CollationDefault = detail.CollationDefault ?? 1;
            this.ModelType = ds.ModelType;

            this.schedulePartition = detail.schedulePartition;
            this.intervalFetch = detail.intervalFetch;
            this.fetchLoop = detail.fetchLoop;
            // AutoRefresh is stored as the text form of the record's AutoReresh column, not as its
            // original type.
            this.AutoRefresh = ds.AutoReresh.ToString();
            this.Schedule = ds.Schedule;
            this.metainfo = DatasourceMetainfo.Decoder(ds.MetaInfo);
        }

       /// <summary>
       /// Leaves every property at its default, for callers that fill the object themselves.
       /// </summary>
       public DataSourceAddMsOlap()
        {
            
        }
       /// <summary>
       /// Authentication codes compared in GetConnectionString; only the Windows value changes the
       /// output.
       /// </summary>
       public static readonly int Authentication_SQLSERVER = 0;
        public static readonly int Authentication_WINDOWS = 1;
        public long Id { get; set; }
        public int Type { get; set; }
        public int ModelType { get; set; }
        [Required(ErrorMessage = "نام را وارد کنید")]
        [Display(Name = "نام")]
        public string Name { get; set; }
        [Required(ErrorMessage = "آدرس سرور را وارد کنید")]
        [Display(Name = "سرور")]
        public string Host { get; set; }
        [Required(ErrorMessage = "نام پایگاه داده را وارد کنید")]
        [Display(Name = "پایگاه داده")]
        public string Database { get; set; }
        /// <summary>
        /// The range attribute checks input only; setPrameters copies the stored port without
        /// checking it.
        /// </summary>
        [Required(ErrorMessage = "شماره پورت را وارد کنید")]
        [Display(Name = "شماره پورت")]
        [Range(1, 70000, ErrorMessage = "شماره پورت وارد شده معتبر نیست")]
        public int Port { get; set; }
        [Display(Name = "احراز هویت")]
        public int Authentication { get; set; }
        [Display(Name = "غیر فعال کردن")]
        public bool Disable { get; set; }
        public bool ColumnStoreIndex { get; set; }
        public string DisableMessage { get; set; }
        [Required(ErrorMessage = "نام کاربری اتصال به سرور را وارد کنید")]
        [Display(Name = "نام کاربری")]
        public string Username { get; set; }
        [Display(Name = "کلمه عبور")]
        public string Password { get; set; }
        [Required(ErrorMessage = "پرس\u200Cوجوی مورد نظر خود را وارد کنید")]
        [Display(Name = "پرس\u200Cوجو")]
        public string Query { get; set; }

        [Display(Name = "سطح انزوای تراکنش")]
        public int IsolationLevel { get; set; }

        [Display(Name = "کدینگ داده\u200Cهای رشته\u200Cای - Collation")]
        public int CollationDefault { get; set; }

        /// <summary>
        /// Neither constructor fills this list; it stays null unless a caller sets it.
        /// </summary>
        public List<string> RolesActions { get; set; }

        public string AutoRefresh { get; set; }
        public string Schedule { get; set; }
        public string schedulePartition { get; set; }

        //برای جدول های گزارش های تکراری که دارای متغییر های سراسری هستند لسیت این متغییر ها پر می شود
        public List<long> GlobalVariableInQuery { get; set; }


        /// <summary>
        /// For MSSQL with metainfo.useDefaultDb set, the application's default connection string is
        /// returned and every other field is ignored. Empty fields add no key, and an unmatched
        /// Type yields an empty string.
        /// </summary>
        public string GetConnectionString(int lang = 0)
        {
            string con = "";
            if (Type == DataSources.Types.MSSQL)
            {
                if (metainfo?.useDefaultDb == true)
                {
                    return AppSettings.defaultConnectionString();
                }
            }
            if (Type == DataSources.Types.MsOlap)
            {
                con += !string.IsNullOrEmpty(Host) ? "data source=" + QuoteConnectionValue(Host) + ";" : "";
                con += !string.IsNullOrEmpty(Database) ? "initial catalog=" + QuoteConnectionValue(Database) + ";" : "";
                // MsOlap always uses integrated security and never writes Username or Password.
                // The locale key is added only when lang is 0.
                con += "Integrated Security=SSPI;" + (lang == 0 ? "localeidentifier=1065;" : "");
            }
            else if (Type == DataSources.Types.MSSQL)
            {
                con += !string.IsNullOrEmpty(Host) ? "Data Source=" + QuoteConnectionValue(Host) + ";" : "";
                con += !string.IsNullOrEmpty(Database) ? "Database=" + QuoteConnectionValue(Database) + ";" : "";
                con += !string.IsNullOrEmpty(Username) ? "User ID=" + QuoteConnectionValue(Username) + ";" : "";
                con += !string.IsNullOrEmpty(Password) ? "Password=" + QuoteConnectionValue(Password) + ";" : "";
                // Windows authentication adds SSPI but does not remove a User ID or Password
                // written above.
                if (Authentication == Authentication_WINDOWS)
                {

                    con += "Integrated Security=SSPI;";
                }
                // The secureConnectionToDb app setting is appended verbatim, so it must bring its
                // own key=value pairs and separators.
                var secureConnectionToDb = System.Configuration.ConfigurationManager.AppSettings["secureConnectionToDb"];
                if (!string.IsNullOrEmpty(secureConnectionToDb))
                {
                    con += secureConnectionToDb;
                }
            }
            else if (Type == DataSources.Types.MySQL)
            {
                con += !string.IsNullOrEmpty(Host) ? "server=" + QuoteConnectionValue(Host) + ";" : "";
                // Port is numeric, so it is written unquoted and omitted when 0.
                con += Port != 0 ? "port=" + Port + ";" : "";
                con += !string.IsNullOrEmpty(Database) ? "database=" + QuoteConnectionValue(Database) + ";" : "";
                con += !string.IsNullOrEmpty(Username) ? "user =" + QuoteConnectionValue(Username) + ";" : "";
                con += !string.IsNullOrEmpty(Password) ? "password=" + QuoteConnectionValue(Password) + ";" : "";
            }

            return con;
        }

        /// <summary>
        /// Same structure as GetConnectionString, but with UID/PWD key names for MSSQL and MySQL.
        /// It has no default-database shortcut, no Windows-authentication switch and no
        /// secureConnectionToDb suffix. For MsOlap the locale key is always written.
        /// </summary>
        public string GetConnectionStringUID()
        {
            string con = "";
            if (Type == DataSources.Types.MsOlap)
            {
                con += !string.IsNullOrEmpty(Host) ? "data source=" + QuoteConnectionValue(Host) + ";" : "";
                con += !string.IsNullOrEmpty(Database) ? "initial catalog=" + QuoteConnectionValue(Database) + ";" : "";
                con += "Integrated Security=SSPI;localeidentifier=1065;";
            }
            else if (Type == DataSources.Types.MSSQL)
            {
                con += !string.IsNullOrEmpty(Host) ? "Server=" + QuoteConnectionValue(Host) + ";" : "";
                con += !string.IsNullOrEmpty(Database) ? "Database=" + QuoteConnectionValue(Database) + ";" : "";
                con += !string.IsNullOrEmpty(Username) ? "UID=" + QuoteConnectionValue(Username) + ";" : "";
                con += !string.IsNullOrEmpty(Password) ? "PWD=" + QuoteConnectionValue(Password) + ";" : "";
                con = con ?? "";
            }
            else if (Type == DataSources.Types.MySQL)
            {
                con += !string.IsNullOrEmpty(Host) ? "server=" + QuoteConnectionValue(Host) + ";" : "";
                con += Port != 0 ? "port=" + Port + ";" : "";
                con += !string.IsNullOrEmpty(Database) ? "database=" + QuoteConnectionValue(Database) + ";" : "";
                con += !string.IsNullOrEmpty(Username) ? "UID=" + QuoteConnectionValue(Username) + ";" : "";
                con += !string.IsNullOrEmpty(Password) ? "password=" + QuoteConnectionValue(Password) + ";" : "";
            }

            return con;
        }

        /// <summary>
        /// The value must be non-null; every caller checks IsNullOrEmpty first. Example: a host of
        /// srv;1 contains a semicolon and comes back as "srv;1" in double quotes, and a"b becomes
        /// "a""b". A plain value such as srv1 is returned unchanged.
        /// </summary>
        private static string QuoteConnectionValue(string value)
        {
            if (value.IndexOfAny(new[] { ';', '=', '\'', '"' }) < 0)
            {
                return value;
            }
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        public IntervalFetchModel intervalFetch { get; set; }
        public FetchLoop fetchLoop { get; set; }
        /// <summary>
        /// Not set by setPrameters; it stays false unless a caller sets it.
        /// </summary>
        public bool saveData { get; set; }
        /// <summary>
        /// Null when nothing was decoded; GetConnectionString reads it with a null-conditional
        /// check, so a null value just skips the default-database shortcut.
        /// </summary>
        public DatasourceMetainfo metainfo { get; set; }
    }

    /// <summary>
    /// Stored values of DataSourceDetailNew.IsolationLevel (2, read uncommitted, when none is stored),
    /// which SqlServerSchema maps onto System.Data.IsolationLevel.
    /// </summary>
    public enum IsolationLevel
    {
        /// <summary>
        /// These numbers are the stored codes, so renumbering a member changes the meaning of
        /// details that were already saved.
        /// </summary>
        ReadCommitted = 1, ReadUnCommitted = 2, Chaos = 3, Serializable = 4, RepeatableRead = 5, Snapshot = 6
    }

    /// <summary>
    /// Paging settings copied as-is from the stored detail; nothing in this class reads them.
    /// </summary>
    public class FetchLoop
    {
        public bool enable { get; set; }
        public int offset { get; set; }
        public int limit { get; set; }
    }

    /// <summary>
    /// Adds nothing beyond Exception's constructors; the optional message is passed to the base
    /// class.
    /// </summary>
    public class DatasourceDisableException : Exception
    {
        public DatasourceDisableException()
        {

        }

        public DatasourceDisableException(string message) : base(message)
        {

        }
    }

}
