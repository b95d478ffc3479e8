/*
 * Checks a mobile number against a national code by posting a JSON request to a web service. The
 * service address, credentials and request-id prefix come from appSettings. Verify builds the
 * request body and logs before and after the call through LogManager under the given route. It
 * deserializes the reply into Info only when the HTTP status is 200; any other status, or any
 * exception, yields null.
 */
using BLL.Log;
using BLL.Process;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Configuration;
using System.Net;

namespace BLL.Security
{
    public class MobileVerification
    {
        /// <summary>
        /// Target for the service's JSON reply; Json.NET matches these property names to the
        /// reply's keys and ignores keys that have no matching property.
        /// </summary>
        public class Info
        {
            public int response { get; set; }
            public string requestId { get; set; }
            public string id { get; set; }
            public string result { get; set; }
            public string comment { get; set; }
        }

        public static Info Verify(string mobile, string nationalCode, LogManager.RouteInfo r)
        {
            var url = ConfigurationManager.AppSettings["webservice-mobile"]?.ToString();
            // When the prefix setting is missing, the fixed default is used; either way it becomes
            // the first characters of the request id.
            var preNumber = ConfigurationManager.AppSettings["webservice-mobile-preNumber"]?.ToString() ?? "0508";

            var user = ConfigurationManager.AppSettings["webservice-mobile-user"]?.ToString();
            var pass = ConfigurationManager.AppSettings["webservice-mobile-pass"]?.ToString();

            var now = DateTime.Now;
            // The id is the prefix followed by the local time as a four-digit year, then two-digit
            // month, day, hour, minute and second, then the millisecond padded to six digits, so
            // millisecond 7 appears as 000007; two calls in the same millisecond get the same id.
            var requestId = string.Format("{7}{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}{6:000000}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond, preNumber);
            // JsonConvert.ToString quotes and escapes the mobile number and national code, so
            // quotes or backslashes in them cannot break the JSON; a null input is sent as an
            // empty string literal.
            var content = $@"{{
                            ""requestId"": ""{requestId}"",
                            ""serviceNumber"": {JsonConvert.ToString(mobile ?? string.Empty)},
                            ""serviceType"": 2,
                            ""identificationType"": 0,
                            ""identificationNo"": {JsonConvert.ToString(nationalCode ?? string.Empty)}
                         }}";

            try
            {
                LogManager.Instance.Log(r, "MobileVerification", nameof(Verify), "Start", "", JsonConvert.SerializeObject(new { url, user, content }));
                var response = RestsharpUtils.Post(url, user, pass, content);
                LogManager.Instance.Log(r, "MobileVerification", nameof(Verify), "End", "", JsonConvert.SerializeObject(new
                {
                    Content = response.Content,
                    Err = response.ErrorMessage,
                    Ex = response.ErrorException?.Message,
                    url,
                    user,
                    content
                }));

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // Malformed JSON here throws and is caught below, so the caller still gets
                    // null.
                    var obj = JsonConvert.DeserializeObject<Info>(response.Content);
                    return obj;
                }
            }
            catch (System.Exception ex)
            {
                LogManager.Instance.Log(r, "MobileVerification", nameof(Verify), "Error", "", JsonConvert.SerializeObject(new
                {
                    Error = ex.Message,
                    Stack = ex.StackTrace
                }));
            }

            return null;


        }


    }
}
