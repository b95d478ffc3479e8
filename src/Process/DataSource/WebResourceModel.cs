using BLL.Log;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Script.Serialization;

namespace BLL.Process.DataSource
{
    public class WebResourceDetail
    {
        /// <summary>
        /// Used by Decode for empty input. JavaScriptSerializer also needs a parameterless
        /// constructor to deserialize.
        /// </summary>
        public WebResourceDetail()
        {
        }

        /// <summary>
        /// Copies the model field by field, taking the password as typed. dontTruncate, dataTable
        /// and tempTable keep their defaults, and the model's loop, id and name are not carried
        /// over.
        /// </summary>
        public WebResourceDetail(WebResourceModel Model)
        {
            this.Url = Model.url;
            this.Type = Model.type;
            this.Method = Model.method;
            this.Parameters = Model.parameters;
            this.AuthenticationType = Model.authenticationType;
            this.User = Model.user;
            this.Password = Model.password;
            this.AutoRefresh = Model.autoRefresh;
            this.Schedule = Model.Schedule;
            this.contentType = Model.contentType;
            this.rawBody = Model.rawBody;
            this.resultTag = Model.resultTag;
            this.resultTagNameSpace = Model.resultTagNameSpace;
            this.resultTagUseValue = Model.resultTagUseValue;
            this.intervalFetch = Model.intervalFetch;
            this.saveData = Model.saveData;
            this.schema = Model.schema;
            this.ColumnStoreIndex = Model.ColumnStoreIndex;
            this.streamMode = Model.streamMode;
            this.loginByToken = Model.loginByToken;
            this.paging = Model.paging;
            this.jsonPostProcess = Model.jsonPostProcess;
        }

        public static string Encode(WebResourceDetail Detail, LogManager.RouteInfo routeInfo)
        {
            Detail.Password = Obfuscator.Obfuscate(Detail.Password, routeInfo);
            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(Detail);
        }

        public static WebResourceDetail Decode(string Detail, LogManager.RouteInfo routeInfo)
        {
            var serializer = new JavaScriptSerializer();
            if (String.IsNullOrEmpty(Detail))
                return new WebResourceDetail();
            var d = serializer.Deserialize<WebResourceDetail>(Detail);
            d.Password = Obfuscator.DeObfuscate(d.Password, routeInfo);
            return d;
        }

        public string GetEncoded(LogManager.RouteInfo routeInfo)
        {
            return WebResourceDetail.Encode(this, routeInfo);
        }

        public WebResourceModel.LoginByTokenInfo loginByToken { get; set; }
        public string Url { get; set; }
        public string Type { get; set; }
        public string Method { get; set; }
        public List<string[]> Parameters { get; set; }
        public string AuthenticationType { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public int AutoRefresh { get; set; }
        public string Schedule { get; set; }
        public int contentType { get; set; }
        public string rawBody { get; set; }
        public string resultTag { get; set; }
        public string resultTagNameSpace { get; set; }
        public bool resultTagUseValue { get; set; }
        public bool saveData { get; set; }
        /// <summary>
        /// Only code inside this class can set it; here that happens in the copy constructor.
        /// </summary>
        public List<DataSources.SchemaEntry> schema { get; private set; }
        public IntervalFetchModel intervalFetch { get; set; }
        public bool ColumnStoreIndex { get; set; }
        public bool? streamMode { get; set; }
        public string jsonPostProcess { get; set; }
        public WebResourceModel.Paging paging { get; set; }
        public bool dontTruncate { get; set; }
        public System.Data.DataTable dataTable { get; set; }
        public string tempTable { get; internal set; }
    }
    public class WebResourceModel
    {
        public WebResourceModel() { }
        /// <summary>
        /// Builds the editing form from stored settings. ds may be null, which gives id 0,
        /// ModelType 0, and a null name and Schedule.
        /// </summary>
        public WebResourceModel(WebResourceDetail model, tbl_DataSources ds)
        {
            // The long id is cast down to int.
            this.id = (int)(ds?.Id ?? 0);
            this.name = ds?.Name;
            this.type = model.Type;
            this.authenticationType = model.AuthenticationType;
            this.autoRefresh = model.AutoRefresh;
            this.method = model.Method;
            this.parameters = model.Parameters;
            // Schedule is taken from the datasource row, not from the detail.
            this.Schedule = ds?.Schedule;
            // The stored password is never copied into this form; a fixed mask is shown instead.
            this.password = "********";
            this.user = model.User;
            this.url = model.Url;
            this.saveData = model.saveData;
            this.rawBody = model.rawBody;
            this.contentType = model.contentType;
            this.resultTag = model.resultTag;
            this.resultTagNameSpace = model.resultTagNameSpace;
            this.resultTagUseValue = model.resultTagUseValue;
            this.intervalFetch = model.intervalFetch;
            // The schema and meta info are parsed from the row's stored strings, not taken from
            // the detail.
            this.schema = DataSources.SchemaEntry.getSchema(ds?.Schema);
            this.metainfo = DatasourceMetainfo.Decoder(ds?.MetaInfo);
            this.ColumnStoreIndex = model.ColumnStoreIndex;
            this.ModelType = ds?.ModelType ?? 0;
            this.streamMode = model.streamMode;
            this.loginByToken = model.loginByToken;
            this.paging = model.paging;
            this.jsonPostProcess = model.jsonPostProcess;
        }
        public LoginByTokenInfo loginByToken { get; set; }
        public Paging paging { get; set; }
        /// <summary>
        /// Required makes validation reject a missing name, and the message is shown to the user.
        /// </summary>
        [Display(Name = "نام")]
        [Required(ErrorMessage = "یک نام برای منبع داده انتخاب کنید")]
        public string name { get; set; }
        public int ModelType { get; set; }
        /// <summary>
        /// url is likewise required by validation.
        /// </summary>
        [Display(Name = "آدرس URL")]
        [Required(ErrorMessage = "آدرس URL را وارد کنید")]
        public string url { get; set; }
        public string type { get; set; }
        public string method { get; set; }
        public List<string[]> parameters { get; set; }
        public string authenticationType { get; set; }
        public string user { get; set; }
        public string password { get; set; }
        public bool isTest { get; set; }
        public int? id { get; set; }
        public bool isEdit { get; set; }
        public int autoRefresh { get; set; }
        public string Schedule { get; set; }
        public int? packageId { get; set; }
        public List<string> RolesActions { get; set; }
        public int contentType { get; set; }
        public string rawBody { get; set; }
        public string resultTag { get; set; }
        public string resultTagNameSpace { get; set; }
        public bool resultTagUseValue { get; set; }
        public bool saveData { get; set; }
        public DatasourceMetainfo metainfo { get; set; }
        public IntervalFetchModel intervalFetch { get; set; }
        public List<DataSources.SchemaEntry> schema { get; set; }
        public bool ColumnStoreIndex { get; set; }
        public bool? streamMode { get; set; }
        public string jsonPostProcess { get; set; }
        /// <summary>
        /// Neither constructor sets this, and it is not copied into WebResourceDetail.
        /// </summary>
        public LoopInfo loop { get; set; }

        public class LoginByTokenInfo
        {
            /// <summary>
            /// The switch is nullable, so an unset value can be told apart from false.
            /// </summary>
            public bool? enable { get; set; }
            public long? datasource { get; set; }
            public string headerName { get; set; }
            public string tokenPropertyName { get; set; }
        }
        public class Paging
        {
            /// <summary>
            /// The switch is nullable here as well, so an unset value can be told apart from false.
            /// </summary>
            public bool? enable { get; set; }
            public string type { get; set; }
            public int from { get; set; }
            public int to { get; set; }
            public string array { get; set; }
            /// <summary>
            /// This loop setting is separate from WebResourceModel.loop and travels with the Paging
            /// object.
            /// </summary>
            public LoopInfo loop { get; set; }
            public long? datasource { get; set; }
            public string datasourceColumn { get; set; }

        }
    }

    /// <summary>
    /// Plain settings holder; it is referenced from Paging.loop and WebResourceModel.loop.
    /// </summary>
    public class LoopInfo
    {
        public string totalName { get; set; }
        public int pageSize { get; set; }
        public int concurrentConnections { get; set; }
        public int errorThreshhold { get; set; }
        public int startIndex { get; set; }
    }
}
