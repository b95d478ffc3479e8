/*
 * Sends one POST with basic authentication through RestSharp and returns the raw response. The
 * headers and the body parameter name come from app settings.
 */
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace BLL.Process
{
    public class RestsharpUtils
    {
        public static IRestResponse Post(string url, string user, string pass, string data, string type = "application/json")
        {
            var client = new RestClient(url);
            if (bool.Parse(ConfigurationManager.AppSettings["SmsCertIgnore"] ?? "false"))
                client.RemoteCertificateValidationCallback = delegate (object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return true; };

            RestRequest request = new RestRequest(Method.POST);
            client.Authenticator = new HttpBasicAuthenticator(user, pass);

            // With no webservice-header setting, the default headers use type as the Content-Type.
            // A configured dictionary replaces those headers completely, so type is then not
            // added.
            var header = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(ConfigurationManager.AppSettings["webservice-header"] ?? "{\"cache-control\":\"no-cache\", \"Accept\":\"*/*\", \"Content-Type\":\""+type+"\"}")
                .Select(m => m).ToList();
            header.ForEach(m => request.AddHeader(m.Key, m.Value));
            // The body parameter name falls back to type when webservice-parameterkey is not set.
            var parameterKey = ConfigurationManager.AppSettings["webservice-parameterkey"] ?? type;
            request.AddParameter(parameterKey, data, ParameterType.RequestBody);
            // The response is returned as it is, so callers must check its status themselves.
            IRestResponse response = client.Execute(request);
            return response;
        }
    }
}
