/*
 * Tests the security helpers: reversible secret encoding, row integrity signatures, certificate
 * fingerprint pinning, mobile and name authentication state, the user cookie, captcha output, and
 * the sign-on check of ID tokens. The sign-on test starts a local HTTP server that hands out
 * tokens and the key set. It then uses reflection to point a private field of AuthinHelper at that
 * server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using BLL.Process;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using Xunit;

namespace BLL.Tests
{
    [Collection("ServerRootPath")] // tests that set StaticSettings.ServerRootPath run one at a time
    public class SecurityTests
    {
        [Fact]
        public void ObfuscatedSecretsComeBackUnchanged()
        {
            var hidden = Obfuscator.Obfuscate("db-pass", null);
            Assert.NotEqual("db-pass", hidden);
            Assert.Equal("db-pass", Obfuscator.DeObfuscate(hidden, null));
            var bytes = new byte[] { 1, 2, 3 };
            Assert.Equal(bytes, Obfuscator.DeObfuscate(Obfuscator.Obfuscate(bytes, null), null));
            Assert.Equal("", Obfuscator.Obfuscate("", null));
        }

        [Fact]
        public void RowSignatureFollowsTheRowContent()
        {
            // row is a factory, so each CalcSign call gets a new but equal row. The signature is a
            // 64-character string that follows content rather than object identity, and it changes
            // when Mobile changes.
            Func<security_Users> row = () => new security_Users { Id = 7, Username = "ali", Password = "h", PAsswordSalt = "S", Mobile = "0912" };
            var sign = Integrity.Instance.CalcSign(row());
            Assert.Equal(64, sign.Length);
            Assert.Equal(sign, Integrity.Instance.CalcSign(row()));
            var changed = row();
            changed.Mobile = "0913";
            Assert.NotEqual(sign, Integrity.Instance.CalcSign(changed));
        }

        [Fact]
        public void UntrustedCertificateIsAcceptedOnlyWithTheApprovedFingerprint()
        {
            var cert = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "selfsigned.cer"));
            // computeHash gives a 44-character fingerprint. The callback is called with
            // SslPolicyErrors.None, so the result rests on the fingerprint: the matching one is
            // accepted, and any other string or null is refused.
            var approved = CertificateTools.computeHash(cert);
            Assert.Equal(44, approved.Length);
            Assert.True(new CertificateTools().getCertCallback(approved)(null, cert, null, SslPolicyErrors.None));
            Assert.False(new CertificateTools().getCertCallback("other")(null, cert, null, SslPolicyErrors.None));
            Assert.False(new CertificateTools().getCertCallback(null)(null, cert, null, SslPolicyErrors.None));
        }

        [Theory]
        [InlineData(2, 200, true)]
        [InlineData(2, 404, false)]
        [InlineData(1, 200, false)]
        public void MobileOwnershipNeedsOkStateAndOkInquiry(int state, int response, bool owner)
        {
            // Ownership needs both StateMobile 2 and an inquiry response of 200; either one alone
            // is not enough.
            var model = new Authentication.AuthenticationModel { StateMobile = state, MobileVerification = new MobileVerification.Info { response = response } };
            Assert.Equal(owner, model.IsPhoneOwner());
        }

        [Fact]
        public void MobileCorrectionWindowIsTenDaysFromFirstAlert()
        {
            // No FirstAlertDate gives 0 days. The window is ten days, so 2.5 days after the first
            // alert leaves 7.5, reported as 7, and 11 days later the result is negative.
            Assert.Equal(0, new Authentication.AuthenticationModel().remineDaysOfMobileCorrection());
            Assert.Equal(7, new Authentication.AuthenticationModel { FirstAlertDate = DateTime.Now.AddDays(-2.5) }.remineDaysOfMobileCorrection());
            Assert.True(new Authentication.AuthenticationModel { FirstAlertDate = DateTime.Now.AddDays(-11) }.remineDaysOfMobileCorrection() < 0);
            // Name authentication is true for StateName 2 and false for 1.
            Assert.False(new Authentication.AuthenticationModel { StateName = 1 }.IsNameAuthenticated());
            Assert.True(new Authentication.AuthenticationModel { StateName = 2 }.IsNameAuthenticated());
        }

        [Fact]
        public void UserCookieRoundTripsAndTakesPlainTextAsToken()
        {
            var cookie = new UserCookie { Name = "ali", UserId = 7, IsMobile = true };
            // GetEncoded and DecodeUserData round-trip Token, Name, UserId and IsMobile, and the
            // Token has 10 characters.
            var back = UserCookie.DecodeUserData(cookie.GetEncoded());
            Assert.Equal(10, cookie.Token.Length);
            Assert.Equal(new object[] { cookie.Token, "ali", 7, true }, new object[] { back.Token, back.Name, back.UserId, back.IsMobile });
            // Text that is not JSON is taken whole as the Token, with IsLoginByLink false.
            var plain = UserCookie.DecodeUserData("not json");
            Assert.Equal("not json", plain.Token);
            Assert.False(plain.IsLoginByLink);
        }

        [Fact]
        public void CaptchaIsAJpegWithSixCharacters()
        {
            // A temporary root holds fonts/ttf/IRANSansWeb_Bold.ttf, here a copy of a DejaVu font,
            // and ServerRootPath points at that root before Generate runs. The test depends on
            // that system font path existing.
            var root = Path.Combine(Path.GetTempPath(), "captcha-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "fonts", "ttf"));
            File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf", Path.Combine(root, "fonts", "ttf", "IRANSansWeb_Bold.ttf"));
            StaticSettings.ServerRootPath = root;
            var captcha = new Captcha().Generate();
            Assert.Equal(6, captcha.value.Length);
            // The value has six characters, and the picture starts with the JPEG start-of-image
            // marker FF D8.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, captcha.pic.Take(2).ToArray());
        }

        /// <summary>
        /// URL-safe Base64 without padding, the form used for JWT segments and for the n and e
        /// members of a JSON Web Key.
        /// </summary>
        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        [Fact]
        public async Task SignOnChecksTokenSignatureExpiryAndAudience()
        {
            var rsa = new RSACryptoServiceProvider(2048);
            var pub = rsa.ExportParameters(false);
            // Signs header.payload with RS256 (SHA-256, PKCS#1 v1.5 padding) under rsa and appends
            // the signature as the third segment.
            Func<object, string> token = payload =>
            {
                var body = B64Url(Encoding.ASCII.GetBytes("{\"alg\":\"RS256\"}")) + "." + B64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
                return body + "." + B64Url(rsa.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            };
            // Binding a TcpListener to port 0 gets a free port from the OS, which is released at
            // once so HttpListener can take it.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            string idToken = null;
            // Each pass serves one request. Paths ending in /keys get a key set holding rsa's
            // public modulus and exponent. Any other path gets a token response carrying the
            // current idToken, read at reply time so each case below can swap it. GetContext
            // throws once the listener stops, which ends the loop.
            var serve = Task.Run(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = server.GetContext(); } catch { return; }
                    var reply = ctx.Request.Url.AbsolutePath.EndsWith("/keys")
                        ? JsonConvert.SerializeObject(new { keys = new[] { new { n = B64Url(pub.Modulus), e = B64Url(pub.Exponent) } } })
                        : JsonConvert.SerializeObject(new { token_type = "Bearer", access_token = token(new { }), id_token = idToken });
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    ctx.Response.KeepAlive = false;
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            });
            try
            {
                var helper = new AuthinHelper();
                // The private info field holds the sign-on server settings; pointing server at the
                // local listener and setting clientId to dash makes dash the expected audience.
                var info = (CommonUtils.AppSettings.AuthinServerInfo)typeof(AuthinHelper).GetField("info", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(helper);
                info.server = $"http://127.0.0.1:{port}";
                info.clientId = "dash";
                var exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600;

                // A valid token yields its sub. Three tokens each throw: an expired one (exp 600 s
                // in the past), one for another audience, and one whose admin payload carries the
                // signature of a u1 token.
                idToken = token(new { aud = "dash", exp, sub = "u1" });
                Assert.Equal("u1", (await helper.check("verifier", "code")).sub);
                idToken = token(new { aud = "dash", exp = exp - 1200 });
                await Assert.ThrowsAsync<Exception>(() => helper.check("verifier", "code"));
                idToken = token(new { aud = "other", exp });
                await Assert.ThrowsAsync<Exception>(() => helper.check("verifier", "code"));
                var forged = token(new { aud = "dash", exp, sub = "admin" }).Split('.');
                idToken = string.Join(".", forged[0], forged[1], token(new { aud = "dash", exp, sub = "u1" }).Split('.')[2]);
                await Assert.ThrowsAsync<Exception>(() => helper.check("verifier", "code"));
            }
            finally
            {
                // Stopping the listener makes the pending GetContext throw, so the serving task
                // returns.
                server.Stop();
            }
        }
    }
}
