/*
 * Signs users in through an external OpenID Connect server using the authorization-code flow with
 * a PKCE S256 challenge. getLink builds the authorization URL from a verifier that the caller
 * keeps and from a session token. After the redirect back to the check-token page, check exchanges
 * the code plus the same verifier for tokens and fetches the server's RSA keys. It verifies both
 * token signatures and returns the id-token claims once expiry and audience match. Failed checks
 * throw, most after being logged through failAuthin.
 */
using BLL.Process;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace BLL.Security
{
    public class AuthinHelper
    {

        /// <summary>
        /// Server address, client id and local host settings, read once when the helper is
        /// constructed.
        /// </summary>
        CommonUtils.AppSettings.AuthinServerInfo info;
        /// <summary>
        /// The other paths are appended to info.server; this one is appended to info.localHost and
        /// must be identical in getLink and check.
        /// </summary>
        const string redirect = "/Account/checktoken";
        const string authinLink = "/openidauthorize/openidauthorize";
        const string logout = "/logout";
        const string tokenLink = "/api/v1/oauth/token";
        const string keyLink = "/api/v1/keys";

        public AuthinHelper()
        {
            info = CommonUtils.AppSettings.authinInfo();
        }

        /// <summary>
        /// دریافت ایدی حساب کاربری در سامانه احراز هویت
        /// </summary>
        /// <param name="verifier_code">کد زبری که قبلا تولید شده است</param>
        public async Task<TokenPayload> check(string verifier_code, string code)
        {
            // The verifier sent here must be the plain value whose hash went into getLink's
            // challenge, and redirect_uri must match the one sent there.
            RestClient client = new RestClient();

            var request = new RestRequest(info.server + tokenLink, Method.POST);

            request.AddHeader("content-type", " application/x-www-form-urlencoded");
            request.AddParameter("client_id", info.clientId)
                .AddParameter("grant_type", "authorization_code")
                .AddParameter("code", code)
                .AddParameter("redirect_uri", info.localHost + redirect)
                .AddParameter("code_verifier", verifier_code);

            var response = await client.ExecuteAsync(request);
            Debugger.LogString($"[Authin Check] status={response?.StatusCode} Exception={response?.ErrorException}");

            // failAuthin always throws, so each failed check stops the method at that point.
            if (string.IsNullOrEmpty(response.Content)) { failAuthin("لینک دریافت توکن مقدار خالی برمیگرداند"); };
            AuthinResponse res = JsonConvert.DeserializeObject<AuthinResponse>(response.Content);
            if (res.token_type != "Bearer") { failAuthin("نوع توکن باید Barear باشد در حالی که " + res.token_type + " است"); };

            KeyRequest keys = await getKeys();

            // Both tokens must carry a valid signature under the fetched key, or validateToken
            // throws; only the id token's payload is returned.
            validateToken(res.access_token, keys);
            TokenPayload payload = validateToken(res.id_token, keys);
            // exp is in Unix seconds, so a token whose exp equals or precedes the current second
            // is rejected, as is a null payload.
            if (payload == null || payload.exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) { failAuthin("زمان اعتبار توکن به پایان رسیده است"); };
            // The audience must equal the client id as text, compared ordinally.
            if (!string.Equals(payload.aud, Convert.ToString(info.clientId), StringComparison.Ordinal)) { failAuthin("توکن برای این سامانه صادر نشده است. " + payload.aud); };
            return payload;
        }

        private TokenPayload validateToken(string token, KeyRequest keys)
        {
            // Empty segments are dropped by this split, so a token with an empty part fails the
            // three-part test.
            string[] plaintoken = token.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            if (plaintoken.Length != 3) { failAuthin("توکن باید سه تکه باشد ولی نیست. " + token); };

            // The signed data is the ASCII header and payload segments joined by a dot, hashed
            // with SHA-256 and then checked with PKCS#1 v1.5 against an RSA key rebuilt from the
            // first key's n and e.
            var hash = new SHA256CryptoServiceProvider().ComputeHash(Encoding.ASCII.GetBytes(plaintoken[0] + "." + plaintoken[1]));
            var publicKey = new RSACryptoServiceProvider();

            var key = keys.keys.FirstOrDefault();

            publicKey.ImportParameters(new RSAParameters
            {
                Modulus = FromBase64Url(key.n),
                Exponent = FromBase64Url(key.e)
            });

            //https://stackoverflow.com/questions/7616958/how-to-convert-from-base64-string-to-an-rsaparameters-struct
            var verifier = new RSAPKCS1SignatureDeformatter(publicKey);
            verifier.SetHashAlgorithm("SHA256");

            if (!verifier.VerifySignature(hash, FromBase64Url(plaintoken[2])))
            {
                throw new Exception("امضای توکن معتبر نیست");
            }
            // The payload segment is decoded and deserialized only after the signature has passed.
            return JsonConvert.DeserializeObject<TokenPayload>(Base64UrlEncoder.Decode(plaintoken[1]));
        }


        //https://es.stackoverflow.com/questions/33089/c-sharp-descodificar-base64-url-a-byte-array
        private static byte[] FromBase64Url(string base64Url)
        {
            // Restores the padding that base64url omits, then swaps the URL-safe characters back:
            // a 22-character value gets "==" from "====".Substring(2), giving 24 characters.
            string padded = base64Url.Length % 4 == 0 ? base64Url : base64Url + "====".Substring(base64Url.Length % 4);
            string base64 = padded.Replace("_", "/").Replace("-", "+");
            return Convert.FromBase64String(base64);
        }

        public async Task<KeyRequest> getKeys()
        {
            RestClient client = new RestClient();
            var request = new RestRequest(info.server + keyLink, Method.GET);
            var body = (await client.ExecuteAsync(request)).Content;
            return JsonConvert.DeserializeObject<KeyRequest>(body);
        }

        public string getLink(string verifier_code, string session_token)
        {
            // The challenge is the base64url SHA-256 hash of the verifier, while the verifier
            // itself stays with the caller for check. The claims parameter asks for national_code
            // in the id token, and session_token is sent as state.
            var verifier_codehash = new SHA256CryptoServiceProvider().ComputeHash(Encoding.ASCII.GetBytes(verifier_code));
            var code_verifier = Base64UrlEncoder.Encode(verifier_codehash);
            var claims = "{\"id_token\":{\"national_code\":null}}";
            return info.server + authinLink + "?client_id=" + info.clientId + "&redirect_uri=" + HttpUtility.UrlEncode(info.localHost + redirect) + "&code_challenge=" + code_verifier + "&code_challenge_method=S256&claims=" + HttpUtility.UrlEncode(claims) + "&scope=openid%20profile&response_type=code&state=" + session_token;
        }

        //ساخت لینک برای خروج از سامانه احراز هویت
        public string getLinkLogout(string verifier_code, string session_token)
        {
            // Builds the same query string as getLink but sends it to the logout path.
            var verifier_codehash = new SHA256CryptoServiceProvider().ComputeHash(Encoding.ASCII.GetBytes(verifier_code));
            var code_verifier = Base64UrlEncoder.Encode(verifier_codehash);
            var claims = "{\"id_token\":{\"national_code\":null}}";
            return info.server + logout + "?client_id=" + info.clientId + "&redirect_uri=" + HttpUtility.UrlEncode(info.localHost + redirect) + "&code_challenge=" + code_verifier + "&code_challenge_method=S256&claims=" + HttpUtility.UrlEncode(claims) + "&scope=openid%20profile&response_type=code&state=" + session_token;
        }
        private static void failAuthin(string v)
        {
            // Logs the message first, then throws it as a plain Exception.
            Debugger.LogString("[failAuthin] " + v);
            throw new Exception(v);
        }
    }


    /// <summary>
    /// Token endpoint response as deserialized by check; token_type, access_token and id_token are
    /// the fields it reads.
    /// </summary>
    public class AuthinResponse
    {
        public string id_token { get; set; }
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
    }

    /// <summary>
    /// Claims from the id token payload; exp and iat are Unix seconds, and aud holds the client id
    /// the token was issued for.
    /// </summary>
    public class TokenPayload
    {
        public string token_type { get; set; }
        public string iss { get; set; }
        public string sub { get; set; }
        public string aud { get; set; }
        public long exp { get; set; }
        public long iat { get; set; }
        public string scope { get; set; }
        public string typ { get; set; }
        public string national_code { get; set; }
    }

    /// <summary>
    /// Key set returned by the keys endpoint; validateToken builds its RSA key from the first
    /// entry.
    /// </summary>
    public class KeyRequest
    {
        public List<RsaKey> keys { get; set; }
    }

    /// <summary>
    /// One RSA public key, with n and e holding the base64url-encoded modulus and exponent.
    /// </summary>
    public class RsaKey
    {
        public string kty { get; set; }
        public string use { get; set; }
        public string alg { get; set; }
        public string kid { get; set; }
        public string n { get; set; }
        public string e { get; set; }
    }
}
