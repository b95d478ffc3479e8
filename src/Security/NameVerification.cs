/*
 * Looks up a person's registry record by national code, posting a JSON body to a web service whose
 * address and credentials come from appSettings. Verify logs the request and the raw reply through
 * LogManager and returns the reply deserialized into Info when the status is 200. Any other
 * status, or any exception while calling or parsing, yields null, so callers must handle a null
 * result.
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
    public class NameVerification
    {
        /// <summary>
        /// Reply shape; Json.NET fills these by property name, and keys absent from the reply leave
        /// the defaults, 0 for the integer fields and null for the strings.
        /// </summary>
        public class Info
        {
            public string Town { get; set; }

            public string City { get; set; }

            public string NationalCode { get; set; }

            public string Family { get; set; }

            public int Gender { get; set; }

            public int BirthDate { get; set; }

            public string SupervisorNationalCode { get; set; }

            public int OutputOrigin { get; set; }

            public string FatherName { get; set; }

            public string IdentitySeries { get; set; }

            public int isLive { get; set; }

            public string message { get; set; }

            public string IdentityNumber { get; set; }

            public string IdentitySerial { get; set; }

            public string Vilage { get; set; }

            public string Name { get; set; }
        }

        public static Info Verify(string nationalCode, LogManager.RouteInfo r)
        {
            var url = ConfigurationManager.AppSettings["webservice-nationalCode"]?.ToString();

            var user = ConfigurationManager.AppSettings["webservice-nationalCode-user"]?.ToString();
            var pass = ConfigurationManager.AppSettings["webservice-nationalCode-pass"]?.ToString();

            // The birth date field is always sent empty; only the national code varies, quoted and
            // escaped by JsonConvert.ToString, with null sent as an empty string.
            var content = $@"{{
                            ""user_BirthDate"": """",
                            ""user_nationalCode"": {JsonConvert.ToString(nationalCode ?? string.Empty)}
                         }}";

            try
            {
                LogManager.Instance.Log(r, "NameVerification", nameof(Verify), "Start", "", JsonConvert.SerializeObject(new { url, user, content }));
                var response = RestsharpUtils.Post(url, user, pass, content);
                // The reply body, transport error and exception message are logged before the
                // status is checked, so failed calls still leave a record.
                LogManager.Instance.Log(r, "NameVerification", nameof(Verify), "End", "", JsonConvert.SerializeObject(new { Content = response.Content, Err = response.ErrorMessage, Ex = response.ErrorException?.Message, url, user, content }));

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var obj = JsonConvert.DeserializeObject<Info>(response.Content);
                    return obj;
                }
            }
            catch (System.Exception ex)
            {
                LogManager.Instance.Log(r, "NameVerification", nameof(Verify), "Error", "", JsonConvert.SerializeObject(new
                {
                    Error = ex.Message,
                    Stack = ex.StackTrace
                }));
            }

            return null;


        }
    }
}
