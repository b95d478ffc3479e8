// Stand-in for RestSharp.Authenticators.Digest.DigestAuthenticator (a RestSharp add-on for
// RestSharp 106), which no registry here serves. HTTP digest authentication (RFC 2617 / RFC 7616,
// MD5 or MD5-sess, qop=auth or none): a first request without credentials to the same address
// fetches the server's challenge, and the request then carries the computed Authorization header.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RestSharp.Authenticators.Digest
{
    public class DigestAuthenticator : IAuthenticator
    {
        private readonly string username;
        private readonly string password;

        public DigestAuthenticator(string username, string password)
        {
            this.username = username;
            this.password = password;
        }

        public void Authenticate(IRestClient client, IRestRequest request)
        {
            var uri = client.BuildUri(request);
            var method = request.Method.ToString();
            var challenge = GetChallenge(client, request, uri, method);
            if (challenge == null)
                return;
            request.AddOrUpdateParameter("Authorization", BuildHeader(challenge, method, uri.PathAndQuery), ParameterType.HttpHeader);
        }

        /// <summary>The fields of the server's "WWW-Authenticate: Digest ..." answer; null when it asks for none.</summary>
        private static Dictionary<string, string> GetChallenge(IRestClient client, IRestRequest request, Uri uri, string method)
        {
            var probe = (HttpWebRequest)WebRequest.Create(uri);
            probe.Method = method;
            probe.AllowAutoRedirect = false;
            if (request.Timeout > 0)
                probe.Timeout = request.Timeout;
            else if (client.Timeout > 0)
                probe.Timeout = client.Timeout;
            if (client.RemoteCertificateValidationCallback != null)
                probe.ServerCertificateValidationCallback = client.RemoteCertificateValidationCallback;
            if (method != "GET" && method != "HEAD")
                probe.ContentLength = 0;
            try
            {
                using (probe.GetResponse())
                {
                    return null;
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response == null || response.StatusCode != HttpStatusCode.Unauthorized)
                    throw;
                using (response)
                {
                    return ParseChallenge(response.Headers[HttpResponseHeader.WwwAuthenticate]);
                }
            }
        }

        private static Dictionary<string, string> ParseChallenge(string header)
        {
            var start = header == null ? -1 : header.IndexOf("Digest ", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return null;
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(header.Substring(start + 7), "([A-Za-z0-9_-]+)\\s*=\\s*(?:\"((?:[^\"\\\\]|\\\\.)*)\"|([^\\s,]+))"))
            {
                var key = m.Groups[1].Value;
                if (fields.ContainsKey(key))
                    break; // the next scheme's fields begin
                fields[key] = m.Groups[2].Success ? Regex.Replace(m.Groups[2].Value, "\\\\(.)", "$1") : m.Groups[3].Value;
            }
            return fields;
        }

        private string BuildHeader(Dictionary<string, string> challenge, string method, string digestUri)
        {
            challenge.TryGetValue("realm", out var realm);
            challenge.TryGetValue("nonce", out var nonce);
            challenge.TryGetValue("opaque", out var opaque);
            challenge.TryGetValue("algorithm", out var algorithm);
            challenge.TryGetValue("qop", out var qopOptions);
            var useQop = qopOptions != null && Array.Exists(qopOptions.Split(','), q => q.Trim().Equals("auth", StringComparison.OrdinalIgnoreCase));
            var cnonce = Guid.NewGuid().ToString("N");
            const string nc = "00000001";

            var ha1 = Md5(username + ":" + realm + ":" + password);
            if (string.Equals(algorithm, "MD5-sess", StringComparison.OrdinalIgnoreCase))
                ha1 = Md5(ha1 + ":" + nonce + ":" + cnonce);
            var ha2 = Md5(method + ":" + digestUri);
            var response = useQop
                ? Md5(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":auth:" + ha2)
                : Md5(ha1 + ":" + nonce + ":" + ha2);

            var header = new StringBuilder("Digest ");
            header.Append("username=\"").Append(Quote(username)).Append("\", ");
            header.Append("realm=\"").Append(Quote(realm)).Append("\", ");
            header.Append("nonce=\"").Append(Quote(nonce)).Append("\", ");
            header.Append("uri=\"").Append(Quote(digestUri)).Append("\", ");
            if (algorithm != null)
                header.Append("algorithm=").Append(algorithm).Append(", ");
            header.Append("response=\"").Append(response).Append("\"");
            if (useQop)
                header.Append(", qop=auth, nc=").Append(nc).Append(", cnonce=\"").Append(cnonce).Append("\"");
            if (opaque != null)
                header.Append(", opaque=\"").Append(Quote(opaque)).Append("\"");
            return header.ToString();
        }

        private static string Quote(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
