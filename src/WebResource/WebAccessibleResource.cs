/*
 * Fetches data from a configured web endpoint and turns the response into a DataTable. GetResource
 * calls GetRawResource, which forwards to GetRawResourceImpl. That method fills in the @loop,
 * @token and date-function placeholders in the URL, raw body and parameter values, can read a
 * token from another data source, and sends the request through WebRequest for CSV or RestSharp
 * for every other format. GetResource then trims the text, may run the model's JavaScript
 * post-process through Jint, and hands it to the XML, CSV or JSON parser. The model must be set
 * before fetching, because nearly every path reads from it.
 */
using BLL.Process;
using BLL.Process.DataSource;
using BLL.WebResource.Parser;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RestSharp;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using System.Data.SqlTypes;
using static BLL.Process.DataSource.WebResourceModel;
using EDMs;
using Jint;

namespace BLL.WebResource
{
    public class WebAccessibleResource
    {
        public string URL { get; set; }
        public string objectName { get; set; }
        /// <summary>
        /// Used for logging and, when token login is enabled, as the source of the username for the
        /// token data source, so it must be non-null in that case.
        /// </summary>
        public Log.LogManager.RouteInfo RouteInfo { get; }
        /// <summary>
        /// When true, the CSV branch returns an open StreamReader over the response instead of the
        /// whole text.
        /// </summary>
        public bool? StreamMode { get; }

        /// <summary>
        /// The parameter list is not set here; assign it through the property before fetching. A
        /// null list is treated as having no parameters.
        /// </summary>
        public WebAccessibleResource(string url, DataFormat dataFormat, Method method = Method.GET, WebResourceDetail model = null, string objectName = "root", bool isTest = false, Log.LogManager.RouteInfo routeInfo = null, bool? streamMode = null)
        {
            this.URL = url;
            this.dataFormat = dataFormat;
            this.method = method;
            this.objectName = objectName;
            this.hasHeader = true;
            this.model = model;
            IsTest = isTest;
            RouteInfo = routeInfo;
            StreamMode = streamMode;
        }

        public bool hasHeader { get; set; }
        public DataFormat dataFormat { get; set; }
        public enum DataFormat
        {
            /// <summary>
            /// GetResource only parses XML, SOAP, CSV and JSON. For any other value it returns
            /// null, although GetRawResourceImpl still sends the request through the RestSharp
            /// branch.
            /// </summary>
            XML, CSV, EXCEL, JSON, SOAP, MVWEBSERVICE
        }
        public Method method { get; set; }
        public enum Method
        {
            GET, POST
        }

        public class Parameter
        {
            public Parameter(string name, string value, Type type)
            {
                this.name = name;
                this.type = type;
                this.value = value;
            }
            public string name { get; set; }
            public string value { get; set; }
            public Type type { get; set; }

            /// <summary>
            /// Query values are appended to the URL, Header values become request headers, Body
            /// values become request parameters, and BodyRaw values become the request body. The
            /// CSV branch uses only Query and Header, and the SOAP branch uses Header plus the
            /// model's raw body.
            /// </summary>
            public enum Type
            {
                Query, Header, Body, BodyRaw
            }
        }
        public List<Parameter> parameter { get; set; }

        public async Task<object> GetRawResource()
        {
            // An empty loop list means only the date functions get expanded, and @loop
            // placeholders stay as written.
            return await GetRawResourceImpl(URL, parameter, model.rawBody, new List<string>());
        }
        private string replaceLoopItems(string input, List<string> vals)
        {
            if (string.IsNullOrEmpty(input))
                return input;
            input = replaceDate(input);
            if (vals == null || vals.Count == 0) return input;
            for (int a = 0; a < vals.Count; a++)
            {
                input = input.Replace($"@loop[{a}]", vals[a]);
            }
            input = input.Replace("@loop", vals[0]);
            return input;
        }
        private string replaceToken(string input, string token)
        {
            if (string.IsNullOrEmpty(input))
                return input;
            input = input.Replace("@token", token);
            return input;
        }
        /// <summary>
        /// Runs the date expansion again after the token is substituted, so date functions inside
        /// the token text also get expanded.
        /// </summary>
        private string replaceVars(string input, string token)
        {
            input = replaceToken(input, token);
            input = replaceDate(input);
            return input;
        }
        private string replaceDate(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;
            input = DataMatchFunction.setInput(input, DateTime.Now);
            return input;
        }
        public async Task<object> GetRawResourceImpl(string URL, List<Parameter> parameter, string rawBody, List<string> list)
        {
            URL = replaceLoopItems(URL, list);
            rawBody = replaceLoopItems(rawBody, list);
            // The JSON round trip builds new Parameter objects, so the substitutions below do not
            // change the caller's list or the instance's parameter property.
            parameter = JsonConvert.DeserializeObject<List<Parameter>>(JsonConvert.SerializeObject(parameter));
            parameter?.ForEach(p => p.value = replaceLoopItems(p.value, list));
            BLL.Process.Debugger.LogString($"Url={URL} rowbody={rawBody?.Replace("\r\n", " ").Replace("\n", " ")} parameter={JsonConvert.SerializeObject(parameter)}");
            string token = "";
            // Token login runs a second data source and takes the column named tokenPropertyName
            // from its first row, so that source must return at least one row. If no data source
            // record matches, the token stays empty and @token placeholders are left in place.
            if (model.loginByToken?.enable == true)
            {
                using (var _db = new DashboardAppDataEntities())
                {
                    var r = _db.tbl_DataSources.FirstOrDefault(m => m.Id == model.loginByToken.datasource);
                    if (r != null)
                    {
                        var data = await new WebSchemaV2(new WebResourceModel(WebResourceDetail.Decode(r.Detail, RouteInfo), r), null, RouteInfo.username, RouteInfo).GetDataTable(false, false);
                        token = data.Rows[0]?.Field<string>(model.loginByToken.tokenPropertyName);
                        URL = replaceVars(URL, token);
                        rawBody = replaceVars(rawBody, token);
                        parameter?.ForEach(p => p.value = replaceVars(p.value, token));

                    }
                }
            }
            // Query parameters are joined as name=value and appended to the substituted URL as
            // given.
            string RestSharpURL = URL + QueryString(parameter);
            RestClient client = new RestClient(RestSharpURL);
            client.Encoding = Encoding.UTF8;
            var request1 = new RestRequest(method.ToString() == "POST" ? RestSharp.Method.POST : RestSharp.Method.GET);
            if (model.loginByToken?.enable == true && !string.IsNullOrEmpty(model.loginByToken.headerName))
            {
                request1.AddHeader(model.loginByToken.headerName, token);
            }
            // 24*60*60*1000 = 86,400,000 ms, which is one day.
            request1.Timeout = 24 * 60 * 60 * 1000; //Add time out RestSharp 
            System.Net.Security.RemoteCertificateValidationCallback certificateValidation = null;
            // When this app setting is on, the callback returns true for every server certificate.
            // It is attached to this client and later to the CSV request and the SOAP client.
            if (Process.CommonUtils.AppSettings.trustedAllCert())
            {
                certificateValidation = (object s, X509Certificate cer, X509Chain chain, System.Net.Security.SslPolicyErrors errors) =>
                {
                    return true;
                };
                client.RemoteCertificateValidationCallback = certificateValidation;
            }
            BLL.Log.LogManager.Instance.Log(RouteInfo, "WebResource", "GetRawResource", "Begin", null, new
            {
                URL,
                query = QueryString(parameter),
                rawBody = rawBody,
                user = model.User,
                parameters = parameter != null ? string.Join(", ", parameter.Select(m => m.name + " = " + m.value).ToList()) : ""

            });

            // CSV goes through WebRequest rather than RestSharp, so Body and BodyRaw parameters
            // and the raw body are not sent.
            if (dataFormat == DataFormat.CSV)
            {
                WebRequest rq = WebRequest.Create(URL + QueryString(parameter));
                if (certificateValidation != null && rq is HttpWebRequest httpRq)
                {
                    httpRq.ServerCertificateValidationCallback = certificateValidation;
                }
                // The setting is read as minutes, and a missing setting means 10, which gives
                // 600,000 ms. A non-numeric value makes int.Parse throw.
                int interval = int.Parse(System.Configuration.ConfigurationManager.AppSettings["WebServiceTimeout"] ?? "10");
                rq.Timeout = 60 * 1000 * interval;
                // The Basic credentials are bound to the substituted URL without its query string.
                if (!string.IsNullOrEmpty(model.AuthenticationType) && model.AuthenticationType.Equals("Basic Authentication", StringComparison.InvariantCultureIgnoreCase))
                {
                    CredentialCache _cred = new CredentialCache();
                    Uri _uri = new Uri(URL);
                    _cred.Add(_uri, "Basic", new System.Net.NetworkCredential(model.User, model.Password));
                    rq.Credentials = _cred;
                }

                rq.Method = method.ToString();
                parameter?.Where(m => m.type == Parameter.Type.Header)?.ToList()?.ForEach(m => rq.Headers.Add(m.name, m.value));
                var webResponse = await rq.GetResponseAsync();
                if (StreamMode == true)
                {
                    // The response stream is left open, and the caller reading the StreamReader is
                    // responsible for it.
                    return new StreamReader(webResponse.GetResponseStream());
                }
                else
                {
                    var result = await new StreamReader(webResponse.GetResponseStream()).ReadToEndAsync();
                    return result;
                }

            }
            // SOAP is always sent as POST, whatever the configured method, with the raw body as
            // the request body.
            if (dataFormat == DataFormat.SOAP)
            {
                RestClient client1 = new RestClient(RestSharpURL);
                client1.Encoding = Encoding.UTF8;
                if (certificateValidation != null)
                {
                    client1.RemoteCertificateValidationCallback = certificateValidation;
                }
                RestRequest request = new RestRequest
                {
                    Method = RestSharp.Method.POST,
                    Timeout = 00
                };
                // A model contentType of 1 or 2 selects an XML type. Any other value falls back to
                // the SOAP 1.2 media type.
                string contentType = model.contentType == 1 ? "text/xml;charset=UTF-8" :
                                     model.contentType == 2 ? "application/xml; encoding='utf-8'" : "application/soap+xml;charset=UTF-8";
                var isAddContentType = false;
                // A Header parameter named Content-Type, in any letter case, replaces the default
                // content type instead of adding a second one.
                parameter?.Where(m => m.type == Parameter.Type.Header)?.ToList()?.ForEach(m =>
                {
                    if (m.name.ToLower() == "content-type")
                        isAddContentType = true;
                    request.AddHeader(m.name, m.value);
                });
                if (!isAddContentType)
                    request.AddHeader("Content-Type", contentType);
                request.AddParameter("undefined", rawBody, ParameterType.RequestBody);
                IRestResponse response = client1.Execute(request);
                BLL.Log.LogManager.Instance.Log("", "", "", "WebAccessibleResource", "GetRawResource", "", "", JsonConvert.SerializeObject(new
                {
                    rawBody = rawBody,
                    intervalFetch = model.intervalFetch,
                    Parameters = model.Parameters,
                    Url = model.Url,
                    user = model.User
                }));
                // Only a transport failure throws here. An HTTP error status still returns its
                // response content.
                if (response.ResponseStatus == ResponseStatus.Error)
                {
                    throw new Exception(response.ErrorMessage);
                }

                return response.Content;
            }
            else
            {
                // Basic and Digest are checked separately. Any other AuthenticationType leaves the
                // client without an authenticator.
                if (!string.IsNullOrEmpty(model.AuthenticationType) && model.AuthenticationType.Equals("Basic Authentication", StringComparison.InvariantCultureIgnoreCase))
                {
                    client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(model.User, model.Password);
                }
                if (!string.IsNullOrEmpty(model.AuthenticationType) && model.AuthenticationType.Equals("Digest Authentication", StringComparison.InvariantCultureIgnoreCase))
                {
                    client.Authenticator = new RestSharp.Authenticators.Digest.DigestAuthenticator(model.User, model.Password);
                }
                parameter?.Where(m => m.type == Parameter.Type.Header)?.ToList()?.ForEach(m => request1.AddHeader(m.name, m.value));
                parameter?.Where(m => m.type == Parameter.Type.Body)?.ToList()?.ForEach(m => request1.AddParameter(m.name, m.value));
                int contentLength = 0;
                parameter?.Where(m => m.type == Parameter.Type.BodyRaw)?.ToList()?.ForEach(m =>
                {
                    request1.AddParameter(m.name, m.value, ParameterType.RequestBody);
                    contentLength += m.value.Length;
                });
                string result = "";
                try
                {
                    var response = await client.ExecuteAsync(request1);
                    // Any status other than Completed, for example a timeout or an abort, is
                    // turned into an exception carrying RestSharp's error message.
                    if (response.ResponseStatus != ResponseStatus.Completed)
                    {
                        throw new Exception(response.ErrorMessage);
                    }
                    result = response.Content;
                }
                catch (WebException ex)
                {
                    throw ex;
                }
                return result;
            }
        }

        public async Task<ParserInfo> GetResource()
        {
            DataTable data = null;
            var rawResource = await GetRawResource();
            string result = "";
            // A StreamReader result, which comes from the CSV stream mode, leaves the text empty
            // and is handled only by the CSV case.
            if (rawResource != null && rawResource is string)
            {
                result = (string)rawResource;
                // Strips surrounding whitespace and then a leading or trailing U+FEFF byte order
                // mark, which would otherwise reach the parser.
                result = result.Trim().Trim('\uFEFF');
            }



            ParserInfo parserInfo = null;
            switch (dataFormat)
            {
                case DataFormat.XML:
                case DataFormat.SOAP:
                    try
                    {
                        // XML text is passed as a string, so the post-process script receives it
                        // wrapped in a JavaScript template literal.
                        result = execJavascript(this.model, result, true);
                        var resultDt = xmlParser.Parse(result);
                        // A single row whose cells are all empty is treated as no data and
                        // replaced by an empty table.
                        if (resultDt.Rows.Count == 1)
                        {
                            if (resultDt.Rows[0].ItemArray.All(m => string.IsNullOrEmpty(m?.ToString())))
                            {
                                resultDt = new DataTable();
                            }
                        }
                        parserInfo = new ParserInfo
                        {
                            dataTable = resultDt
                        };
                    }
                    catch (Exception e)
                    {
                        BLL.Process.Debugger.LogException(e);
                        throw e;
                    }
                    break;
                case DataFormat.CSV:
                    // This checks the model's streamMode, and the cast expects the raw resource to
                    // be the StreamReader that the CSV branch returns when StreamMode is true.
                    if (model.streamMode == true)
                    {
                        parserInfo = csvParser.ParseReader((StreamReader)rawResource);
                    }
                    else
                    {
                        parserInfo = new ParserInfo
                        {
                            dataTable = csvParser.Parse(result)
                        };
                    }
                    break;
                case DataFormat.JSON:

                    // Reset on each call before being passed to jsonParser.ParseArray, so each
                    // parse starts from a fresh dictionary.
                    types = new Dictionary<string, Type>();
                    result = execJavascript(model, result, false);
                    // An empty result, or a result that is just the JSON empty string "", gives an
                    // empty table instead of a parse.
                    if (string.IsNullOrEmpty(result) || result == "\"\"")
                    {
                        data = new DataTable();
                    }
                    else
                    {
                        data = jsonParser.ParseArray(result, objectName, this.types);
                    }
                    parserInfo = new ParserInfo
                    {
                        dataTable = data,
                    };
                    break;
            }
            return parserInfo;
        }

        /// <summary>
        /// Without a jsonPostProcess script the text is returned unchanged. Otherwise the script
        /// runs as the body of a function that receives data, and its return value is
        /// JSON-stringified. For example, the script "return data.items;" applied to {"items":[1]}
        /// yields "[1]".
        /// </summary>
        public static string execJavascript(WebResourceDetail model, string result, bool isString = false)
        {
            if (string.IsNullOrEmpty(result?.Trim()))
            {
                return result;
            }

            // execute js script from model

            if (!string.IsNullOrEmpty(model.jsonPostProcess))
            {
                if (isString)
                {
                    // Backslashes are doubled first so that the text keeps its backslashes inside
                    // the template literal. Backticks are swapped for a marker so they cannot
                    // close the literal, and the marker is restored after the script runs.
                    result = result.Replace("\\", "\\\\");
                    result = result.Replace("`", "##template_mark###");
                    result = "`" + result + "`";
                }
                string script = $@"
                            var data = {result}
                            var f = function(data){{ {model.jsonPostProcess}}}
                            var newData = JSON.stringify(f(data));
                        ";
                try
                {
                    // On any script failure the script, the message and the input are logged, and
                    // the original exception is rethrown.
                    result = new Jint.Engine().Execute(script).GetValue("newData").AsString();
                    result = result.Replace("##template_mark###", "`");
                }
                catch (Exception e)
                {
                    Debugger.LogString($"script = {script}");
                    Debugger.LogString($"result Exception = {e.Message}");
                    Debugger.LogException(e);
                    Debugger.LogString($"result = {result}");
                    throw;
                }
                if (isString)
                {
                    // Stringifying a string result adds surrounding quotes and escapes. This
                    // removes the quotes and undoes escaped quotes and escaped line breaks to
                    // return raw text.
                    result = result.Trim('"').Replace("\\\r\n", "\r\n").Replace("\\\"", "\"");
                }
            }

            return result;
        }
        public Dictionary<string, Type> types { get; set; }

        /// <summary>
        /// Only Query parameters are used. For (a=1 Query, h=x Header, b=2 Query) the result is
        /// "?a=1&amp;b=2", and with no Query parameters it is an empty string.
        /// </summary>
        private string QueryString(List<Parameter> parameter)
        {
            string result = "";
            if (parameter == null) return result;
            bool first = true;
            foreach (var item in parameter.Where(x => x.type == Parameter.Type.Query))
            {
                if (first) { result = "?"; first = false; }
                else result += "&";
                result = result + item.name + "=" + item.value;
            }
            return result;
        }
        /// <summary>
        /// Joins the instance's Header parameters as name=value pairs, each followed by "&amp;".
        /// </summary>
        private string Header()
        {
            string result = "";
            if (parameter == null) return result;
            foreach (var item in parameter.Where(x => x.type == Parameter.Type.Header))
            {
                result = result + item.name + "=" + item.value + "&";
            }
            return result;
        }

        private bool IsTest;

        /// <summary>
        /// Supplies the raw body, authentication, token-login settings, SOAP content type,
        /// post-process script and stream-mode flag used by the fetch and parse steps.
        /// </summary>
        private WebResourceDetail model;

        /// <summary>
        /// One instance is built per matched date function, holding its parsed arguments for
        /// getDate.
        /// </summary>
        public class DataMatchFunction
        {
            public string format { set; get; }
            public int add { set; get; }
            public string defaultDate { set; get; }
            public string type { set; get; }
            public DateTime baseDate { set; get; }

            public static string setInput(string input, DateTime baseDate)
            {
                // Matches @type(format[, add][, date]), where format, add and date cannot contain
                // a comma or a closing parenthesis. For "@miladiDate(yyyy/MM/dd,-1440)", add is
                // -1440 minutes, so the date is one day before baseDate, formatted by
                // IntervalFetchHelper.getDate.
                Regex r = new Regex("@(?<type>(shamsiFirstDayOfMonth|shamsiLastDayOfMonth|shamsiDate|miladiDate))\\((?<format>[^,\\)]+)(\\s*,\\s*(?<add>[^,\\)]+))?(\\s*,\\s*(?<date>[^,\\)]+))?\\)");
                return r.Replace(input, (Match m) =>
                {
                    var pars = m.Groups;
                    var ps = pars["add"]?.Value;
                    // A missing add means 0. A non-integer add such as "1.5" makes int.Parse throw
                    // out of the whole replacement.
                    if (string.IsNullOrEmpty(ps)) ps = "0";
                    return new DataMatchFunction
                    {
                        add = int.Parse(ps),
                        defaultDate = pars["date"]?.Value,
                        format = pars["format"]?.Value,
                        type = pars["type"]?.Value,
                        baseDate = baseDate

                    }.getDate();
                }
                    );
            }
            public string getDate()
            {
                var dateType = "miladi-date";
                // The shamsi types are formatted as jalali-date, and the rest as miladi-date.
                if (type.StartsWith("shamsi"))
                    dateType = "jalali-date";

                var B = baseDate;
                // Only the month-boundary types use the date argument. It is parsed with the same
                // format, and baseDate is used when it is absent.
                if (type == "shamsiFirstDayOfMonth" || type == "shamsiLastDayOfMonth")
                {
                    var baseD = baseDate;
                    if (!string.IsNullOrEmpty(defaultDate))
                    {
                        baseD = IntervalFetchHelper.stringToDate(defaultDate, new IntervalFetchModel { format = format, dateType = dateType });
                    }
                    PersianCalendar pc = new PersianCalendar();
                    // The first day of that Persian month at 12:00. The last day is one month
                    // later minus one day, at the same hour.
                    var fd = pc.ToDateTime(pc.GetYear(baseD), pc.GetMonth(baseD), 1, 12, 0, 0, 0);
                    var ld = pc.AddMonths(fd, 1).AddDays(-1);
                    if (type == "shamsiFirstDayOfMonth") B = fd;
                    if (type == "shamsiLastDayOfMonth") B = ld;
                }

                // The offset is in minutes and is applied after any month-boundary date is chosen.
                B = B.AddMinutes(add);
                return IntervalFetchHelper.getDate(B, new IntervalFetchModel { format = format, dateType = dateType });

            }

        }


    }

}
