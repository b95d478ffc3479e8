/*
 * Sends an SMS by filling configured URL and body templates with the message text and recipient
 * numbers, then posting or getting through RestSharp. SendSmsIml reads its settings from
 * AppSettings, may install a certificate check, builds the request text and hands it to POST2 or
 * GET2, logging the result or exception through LogManager. The HttpWebRequest helpers POST and
 * GET stand apart with their own fixed request setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using BLL.Log;
using static BLL.Log.LogManager;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;
using BLL.Security;
using System.Text;
using RestSharp;
using System.Configuration;
using Newtonsoft.Json;

namespace BLL.Process {
    public class SmsUtils {
        public static string SendSms(List<string> mobiles, string body, RouteInfo routeInfo = null, bool overrideCertValidation = true) {
            return SendSmsIml(mobiles, body, routeInfo, overrideCertValidation);
        }

        public static string SendSmsIml(List<string> mobiles, string body, RouteInfo routeInfo = null, bool overrideCertValidation = true) {
            // The callback is installed when the caller asks for it or the license has
            // SecurityCert off. Because it sits on ServicePointManager, it stays in force for
            // later HTTPS requests in the process. A certificate whose hash equals smsApprovedHash
            // is accepted; any other needs no policy errors and a passing Verify.
            if(overrideCertValidation || !ApplicationLicense.ClientLicenseManager.GetInstance().License.SecurityCert) {
                ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) => {
                    var clientCertificate = new X509Certificate2(certificate);
                    string hash = CertificateTools.computeHash(clientCertificate);
                    var generalSetting = GeneralSetting.GetInstance();
                    if(hash.Equals(generalSetting.smsApprovedHash)) return true;
                    return sslPolicyErrors == SslPolicyErrors.None && clientCertificate.Verify();
                };
            }
            var smsurl = ConfigurationManager.AppSettings["SmsUrl"];
            // Only POST in any letter case maps to 0; every other value maps to 1, the GET path.
            var smsMethod = ((ConfigurationManager.AppSettings["SmsMethod"] ?? "POST").Equals("post", StringComparison.InvariantCultureIgnoreCase)) ? 0 : 1;
            var smsDataType = ConfigurationManager.AppSettings["SmsDataType"] ?? "json";
            var smsContentType = ConfigurationManager.AppSettings["SmsContentType"] ?? "application/x-www-form-urlencoded";
            // Three parts split on '|' give a prefix, a suffix and a separator. With the default,
            // numbers 111 and 222 become "111","222".
            var SmsContactJoinPattern = (ConfigurationManager.AppSettings["SmsContactJoinPattern"] ?? "\"|\"|,").Split('|');
            var smsData = ConfigurationManager.AppSettings["SmsData"];
            // Null or empty numbers are dropped before wrapping, so they add no stray separators.
            mobiles = mobiles.Where(m => !string.IsNullOrEmpty(m)).Select(m => (SmsContactJoinPattern[0] + m + SmsContactJoinPattern[1]))
                .ToList();
            // ToString returns a quoted, escaped JSON string. For the json data type the outer
            // quotes are cut, so the text fits a quoted slot in the template: He said "hi" becomes
            // He said \"hi\".
            var jsonBody = JsonConvert.ToString(body ?? "");
            smsData = smsData.Replace("@(body)", "json".Equals(smsDataType, StringComparison.InvariantCultureIgnoreCase) ? jsonBody.Substring(1, jsonBody.Length - 2) : body);
            smsData = smsData.Replace("@(contacts)", string.Join(SmsContactJoinPattern[2], mobiles));
            // The body is percent-escaped for the URL, but contacts go in as built.
            smsurl = smsurl.Replace("@(body)", Uri.EscapeDataString(body ?? ""));
            smsurl = smsurl.Replace("@(contacts)", string.Join(SmsContactJoinPattern[2], mobiles));
            // Re-serializing compacts the filled template and throws on invalid JSON; this runs
            // before the try, so no Failed entry is logged.
            if("json".Equals(smsDataType, StringComparison.InvariantCultureIgnoreCase)) {
                smsData = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(smsData));
            }
            try {
                if(smsMethod.Equals(0)) {
                    // bool.Parse throws on a non-boolean value, which is handled by the catch
                    // below.
                    var debug = bool.Parse(ConfigurationManager.AppSettings["SmsDebug"] ?? "false");
                    var response = POST2(smsurl, smsData, smsContentType, smsDataType);
                    LogManager.Instance.Log(routeInfo, "SmsUtils", "Send", "Ok", null, JsonConvert.SerializeObject(new { contacts = mobiles, body = body, response = response.Content, error = response.ErrorMessage }));
                    // With SmsDebug on, the sent data, content type and URL are echoed before the
                    // response.
                    return (debug ? $"Send={smsData} contentType={smsContentType} dataType={smsDataType} url={smsurl}" : "") + $" Response={response.Content} response.ErrorException={response?.ErrorException}";
                } else if(smsMethod.Equals(1)) {
                    var response = GET2(smsurl, smsData);
                    LogManager.Instance.Log(routeInfo, "SmsUtils", "Send", "Ok", null, JsonConvert.SerializeObject(new { contacts = mobiles, body = body, response = response }));
                    return response;
                }
            } catch(Exception exe) {
                // Failures are logged with the exception message, then rethrown.
                LogManager.Instance.Log(routeInfo, "SmsUtils", "Send", "Failed", null, JsonConvert.SerializeObject(new { contacts = mobiles, body = body, error = exe.Message }));
                throw exe;
            }
            return null;
        }

        public static IRestResponse POST2(string url, string data, string contentType, string dataType) {
            var client = new RestClient(url) { Encoding = Encoding.UTF8 };
            var request = new RestRequest(Method.POST);
            var newline = CommonUtils.AppSettings.SmsNewline();
            // The verbatim pattern matches backslash followed by n, the form JSON escaping gives
            // line breaks, and replaces it with the configured newline.
            data = data.Replace(@"\n", newline);
            Debugger.LogString($"[POST] replace new line={newline}");
            // A set SmsHeaders must be a JSON object of string pairs and replaces all the default
            // headers, Content-Type included.
            var headers = JsonConvert.DeserializeObject<Dictionary<string, string>>(ConfigurationManager.AppSettings["SmsHeaders"] ?? "{\"cache-control\":\"no-cache\", \"Accept\":\"*/*\", \"Content-Type\":\"" + contentType + "\"}");
            Debugger.LogString($"[POST] url={url}");
            headers.Select(m => m).ToList().ForEach(m => {
                Debugger.LogString($"[POST] header {m.Key}");
                request.AddHeader(m.Key, m.Value);
            });
            if(dataType?.Equals("json") == true) {
                request.RequestFormat = DataFormat.Json;
            }
            // RestSharp uses a RequestBody parameter's name as the body's content type, so the
            // configured content type applies unless SmsParameterKey overrides it.
            var dataKey = ConfigurationManager.AppSettings["SmsParameterKey"] ?? contentType;
            request.AddParameter(dataKey, data, ParameterType.RequestBody);
            Debugger.LogString($"[POST] body=[{dataKey}][RequestBody]" + data + " ");
            return client.Execute(request);
        }

        private static string GET2(string url, string parameters) {
            var newline = CommonUtils.AppSettings.SmsNewline();
            // Real newline characters are replaced here, not the escaped backslash-n that POST2
            // handles.
            var client = new RestClient(url + "?" + parameters.Replace("\n", newline));
            var request = new RestRequest(Method.GET);
            var response = client.Execute(request);
            return $"Response={response.Content} response.ErrorException={response?.ErrorException}";
        }

        private static string POST(string url, string jsonContent) {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));
            httpWebRequest.Accept = "application/json";
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            var requestStream = httpWebRequest.GetRequestStream();

            if(!string.IsNullOrEmpty(jsonContent)) {
                var json = jsonContent;
                var encoding = new UTF8Encoding();
                var postBuffer = encoding.GetBytes(json);
                requestStream.Write(postBuffer, 0, postBuffer.Length);
            }

            requestStream.Close();

            // A non-success status surfaces from GetResponse as a WebException.
            var sr = new StreamReader(httpWebRequest.GetResponse().GetResponseStream());
            return sr.ReadToEnd();
        }

        private static string GET(string url) {
            try {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                using(var stream = httpWebRequest.GetResponse().GetResponseStream()) {
                    var encoding = System.Text.Encoding.UTF8;
                    var sr = new StreamReader(stream, encoding);
                    return sr.ReadToEnd();
                }
            } catch(WebException ex) {
                // The error body is read, then the original exception is rethrown unchanged.
                using(var stream = ex.Response.GetResponseStream()) {
                    var encresp = System.Text.Encoding.GetEncoding("utf-8");
                    var sr = new StreamReader(stream, encresp);
                    var resultstring = sr.ReadToEnd();
                    throw;
                }
            }
        }


    }
}
