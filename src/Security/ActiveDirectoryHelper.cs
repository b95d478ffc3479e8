using BLL.Log;
using BLL.Process;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using EDMs;
using Principal = System.DirectoryServices.AccountManagement.Principal;
using PrincipalSearchResult = System.DirectoryServices.AccountManagement.PrincipalSearchResult<System.DirectoryServices.AccountManagement.Principal>;

namespace BLL.Security
{
    public class ActiveDirectoryHelper
    {
        #region old versions

        /// <summary>
        /// Returns true when the configured server accepts the credentials; the model's
        /// ActiveDirectorySsl flag chooses between a principal-context check and an LDAPS bind. Log
        /// entries carry the user name, server name and SSL flag, never the password.
        /// </summary>
        public static bool Validate(string username, string password, Users.UsersDetail model, LogManager.RouteInfo routeInfo)
        {
            if (!model.ActiveDirectorySsl)
            {
                var options = ContextOptions.Negotiate | ContextOptions.SecureSocketLayer;
                options = ContextOptions.Negotiate | ContextOptions.Signing | ContextOptions.Sealing;

                // A rejected password comes back as false from ValidateCredentials, so the result
                // is logged as Ok or Failed directly; the using block disposes the context after
                // the single check.
                using (var ctx = new PrincipalContext(ContextType.Domain, model.ActiveDirectoryServerName, null, options)) //contextoptions.secureSocketLayer does not work
                {
                    bool retVal = ctx.ValidateCredentials(username, password);

                    LogManager.Instance.Log(routeInfo, "ActiveDirectory", "VerifyPassword", (retVal) ? "Ok" : "Failed", username, JsonConvert.SerializeObject(new { model.ActiveDirectorySsl, model.ActiveDirectoryServerName }));
                    return retVal;
                }
            }
            else
            {
                string serverAndPort = model.ActiveDirectoryServerName;
                // The pattern only tests for a colon, so "dc1" becomes "dc1:636" while "dc1:3269"
                // is kept as given.
                if(!Regex.IsMatch(serverAndPort, ".*:.*"))
                    serverAndPort += ":636";
                var ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(serverAndPort));
                ldapConnection.SessionOptions.SecureSocketLayer = true;
                ldapConnection.SessionOptions.ProtocolVersion = 3;
                // This callback decides whether the TLS handshake accepts the server certificate;
                // CertificateTools.Validate compares it with the stored ActiveDirectoryCertHash,
                // and a false return makes Bind fail, which lands in the catch below as a failed
                // login.
                ldapConnection.SessionOptions.VerifyServerCertificate = (connection, certificate) =>
                {
                    var cert = new X509Certificate2(certificate);
                    CertificateTools.computeHash(cert);
                    return CertificateTools.Validate(certificate, out cert, model.ActiveDirectoryServerName, model.ActiveDirectoryCertHash, routeInfo, "ActiveDirectory", new { model.ActiveDirectoryServerName, model.ActiveDirectorySsl });
                };

                // A login such as "SALES\alice" is split at the backslash and binds as user alice
                // in domain SALES; a login without a backslash is sent with no domain, and parts
                // after a second backslash are ignored.
                var userParts = username.Split('\\');
                string user = username;
                string domain = ".";
                if (userParts.Length > 1)
                {
                    user = userParts[1];
                    domain = userParts[0];
                    ldapConnection.Credential = new NetworkCredential(user, password, domain);
                }
                else
                    ldapConnection.Credential = new NetworkCredential(user, password);
                ldapConnection.AuthType = AuthType.Negotiate;
                ldapConnection.Timeout = new System.TimeSpan(0, 1, 0);
                // Bind throws on any failure, whether bad credentials, certificate rejection,
                // timeout or an unreachable server, and every such case is reported the same way:
                // logged as Failed and returned as false.
                try
                {
                    ldapConnection.Bind();

                    LogManager.Instance.Log(routeInfo, "ActiveDirectory", "VerifyPassword", "Ok", username, JsonConvert.SerializeObject(new { model.ActiveDirectorySsl, model.ActiveDirectoryServerName }));
                    return true;
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Log(routeInfo, "ActiveDirectory", "VerifyPassword", "Failed", username, JsonConvert.SerializeObject(new { model.ActiveDirectorySsl, model.ActiveDirectoryServerName }));
                    return false;
                }
            }
        }

        #endregion

        /// <summary>
        /// Queries enabled user principals with query-by-example: a UserPrincipal whose Name is the
        /// wildcard and whose Enabled is true becomes the search filter. The caller receives the
        /// principals themselves rather than name rows, and a failure is logged with the exception
        /// message before being rethrown.
        /// </summary>
        public static PrincipalSearchResult UserList(string server, string user, string pass, LogManager.RouteInfo routeInfo)
        {
            try
            {
                // Create a "User" Principal.
                UserPrincipal insUserP = new UserPrincipal(new PrincipalContext(ContextType.Domain, server, null, user, pass));
                insUserP.Name = "*"; //Findout all object
                insUserP.Enabled = true; //Search only enable users

                // Create a PrincipalSearcher and assign a query to it.
                var search = new PrincipalSearcher();
                search.QueryFilter = insUserP;
                // Get the User detail from server using Query.
                LogManager.Instance.Log(routeInfo, "ActiveDirectory", "UserList", "Ok", null, JsonConvert.SerializeObject(new { server, user }));
                return search.FindAll();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log(routeInfo, "ActiveDirectory", "UserList", "Failed", null, JsonConvert.SerializeObject(new { server, user, ex.Message }));
                throw ex;
            }
        }

        /// <summary>
        /// Connection settings for the listing methods. The Bind_Option constants are distinct
        /// powers of two, compared to bindOption by equality in UserList. approveHash is the
        /// certificate hash the SSL listing expects; server, ssl, user, container and approveHash
        /// are copied into log entries, pass is not.
        /// </summary>
        public class Model
        {
            public const int Bind_Option_Negotiate = 1;
            public const int Bind_Option_SimpleBind = 2;
            public const int Bind_Option_SecureSocketLayer = 4;
            public const int Bind_Option_Signing = 8;
            public const int Bind_Option_Sealing = 16;
            public const int Bind_Option_ServerBind = 32;


            public string server { get; set; }
            public string user { get; set; }
            public string pass { get; set; }
            public string container { get; set; }
            public int bindOption { get; set; }
            public bool ssl { get; set; }
            public string approveHash { get; set; }
            public bool @readonly { get; set; }
        }

        /// <summary>
        /// Lists user accounts under model.container over LDAPS and returns [SamAccountName,
        /// displayName] pairs. If the bind fails and the certificate check rejected the server
        /// certificate, that certificate is handed back through cert; after a successful bind cert
        /// is null.
        /// </summary>
        public static List<string[]> UserListSsl(Model model, out X509Certificate2 cert, LogManager.RouteInfo routeInfo)
        {
            string serverAndPort = model.server;
            if (!Regex.IsMatch(serverAndPort, ".*:.*"))
                serverAndPort += ":636";
            var ldapConnection = new LdapConnection(new LdapDirectoryIdentifier(serverAndPort));
            ldapConnection.SessionOptions.SecureSocketLayer = true;
            ldapConnection.SessionOptions.ProtocolVersion = 3;
            X509Certificate2 cert2 = null;
            bool verify = false;
            // verify and cert2 are captured by the callback and read in the catch block once Bind
            // has run the handshake; Validate can fill cert2 through its out parameter even when
            // it returns false.
            ldapConnection.SessionOptions.VerifyServerCertificate = (connection, certificate) =>
            {
                verify = CertificateTools.Validate(certificate, out cert2, model.server, model.approveHash, routeInfo, "ActiveDirectory", new { model.server, model.ssl });
                return verify;
            };

            var userParts = model.user.Split('\\');
            string user = model.user;
            string domain = ".";
            if (userParts.Length > 1)
            {
                user = userParts[1];
                domain = userParts[0];
            }
            // Unlike Validate, the credential here always carries a domain, "." when the login has
            // no backslash.
            ldapConnection.Credential = new NetworkCredential(user, model.pass, domain);
            ldapConnection.AuthType = AuthType.Negotiate;
            ldapConnection.Timeout = new System.TimeSpan(0, 1, 0);
            try
            {
                // cert is an out parameter and must be assigned on every path, so it is cleared
                // before Bind.
                cert = null;
                ldapConnection.Bind();
            }
            catch (Exception ex)
            {
                // verify stays false if the callback rejected the certificate or never ran; cert
                // then receives cert2, which is null when no certificate was seen. The thrown
                // exception takes the bind error message as its title and gets the
                // invalid-certificate type whenever cert2 was captured.
                if (!verify)
                    cert = cert2;
                LogManager.Instance.Log(routeInfo, "ActiveDirectory", "UserList", "Failed", model.user, JsonConvert.SerializeObject(new { model.server, model.ssl, model.user, model.container, model.approveHash, ex.Message }));
                throw new SolmerioException()
                {
                    title = ex.Message,
                    type = cert2 == null ? SolmerioException.TYPE_DEFAULT : SolmerioException.TYPE_INAVLID_CERT
                };
            }

            //Filter to get user objects
            string userFilter = string.Format(System.Globalization.CultureInfo.InvariantCulture, "(&(objectClass=user)(objectCategory=user))"); //This filter is for user.
            // Only these attributes are requested for each entry, which keeps the paged responses
            // small.
            string[] attribs = { "SamAccountName", "displayName", "mail" };
            var searchRequest = new SearchRequest(model.container, userFilter, System.DirectoryServices.Protocols.SearchScope.Subtree, attribs);

            // Create a PageResultRequestControl with a page size of 500
            System.DirectoryServices.Protocols.PageResultRequestControl pageRequestControl = new System.DirectoryServices.Protocols.PageResultRequestControl(500);
            // Add the control to the request
            searchRequest.Controls.Add(pageRequestControl);
            int pageCount = 0;
            List<SearchResultEntry> entries = new List<SearchResultEntry>();
            // Each response carries a PageResultResponseControl whose cookie is copied into the
            // request control, so the next SendRequest resumes after the last page. The server
            // sends an empty cookie with the final page, which ends the loop. With 1,200 matching
            // users this runs three times, collecting 500, 500 and then 200 entries.
            do
            {
                ++pageCount;
                SearchResponse response = (SearchResponse)ldapConnection.SendRequest(searchRequest);

                foreach (DirectoryControl control in response.Controls)
                {
                    if (control is PageResultResponseControl)
                    {
                        // Update the cookie for next set
                        //This is essential to avoid infinite loops
                        pageRequestControl.Cookie = ((PageResultResponseControl)control).Cookie;
                        break;
                    }
                }

                // Process the response
                foreach (SearchResultEntry entry in response.Entries)
                {
                    entries.Add(entry);
                }
            } while (pageRequestControl.Cookie.Length != 0);

            // Each entry becomes a two-element array; an attribute missing from an entry leaves
            // null in its slot through the null-conditional operators.
            List<string[]> result = entries.Select(m => new[]{
                m.Attributes["SamAccountName"]?[0]?.ToString(),
                m.Attributes["displayName"]?[0]?.ToString()
                }).ToList();

            // The success entry is written only after every page has been read.
            LogManager.Instance.Log(routeInfo, "ActiveDirectory", "UserList", "Ok", model.user, JsonConvert.SerializeObject(new { model.server, model.ssl, model.user, model.container, model.approveHash }));
            return result;
        }

        private List<SearchResultEntry> PerformPagedSearch(
     LdapConnection connection,
     string baseDN,
     string filter,
     string[] attribs)
        {
            List<SearchResultEntry> entries = new List<SearchResultEntry>();
            // Create the search request
            SearchRequest searchRequest = new SearchRequest(
                baseDN, filter, System.DirectoryServices.Protocols.SearchScope.Subtree, attribs);

            // Create a PageResultRequestControl with a page size of 500
            PageResultRequestControl pageRequestControl = new PageResultRequestControl(500);
            // Add the control to the request
            searchRequest.Controls.Add(pageRequestControl);

            return entries;
        } //PerformPagedSearch


        /// <summary>
        /// Lists enabled users under model.container through a principal context and maps each one
        /// to [SamAccountName, DisplayName], the same row shape UserListSsl returns. On failure the
        /// error is logged with its message and rethrown by throw;, which keeps the original stack
        /// trace.
        /// </summary>
        public static List<string[]> UserList(Model model, LogManager.RouteInfo routeInfo)
        {
            //bind option
            //http://stackoverflow.com/questions/12553470/samaccountname-always-null-getting-values-from-directoryentry
            var options = (model.bindOption == Model.Bind_Option_Negotiate) ? ContextOptions.Negotiate | ContextOptions.SecureSocketLayer :
                (model.bindOption == Model.Bind_Option_Sealing) ? ContextOptions.Sealing :
                (model.bindOption == Model.Bind_Option_SecureSocketLayer) ? ContextOptions.Negotiate | ContextOptions.SecureSocketLayer :
                (model.bindOption == Model.Bind_Option_ServerBind) ? ContextOptions.ServerBind : //does not need username/pasword
                (model.bindOption == Model.Bind_Option_Signing) ? ContextOptions.Signing :
                ContextOptions.SimpleBind;

            options = ContextOptions.Negotiate | ContextOptions.SecureSocketLayer;
            // The context opens with Negotiate, Signing and Sealing and authenticates with
            // model.user and model.pass.
            options = ContextOptions.Negotiate | ContextOptions.Signing | ContextOptions.Sealing; //Internal

            try
            {
                // Create a "User" Principal.
                UserPrincipal insUserP = new UserPrincipal(new PrincipalContext(ContextType.Domain, model.server, model.container, options, model.user, model.pass));
                insUserP.Name = "*"; //Findout all object
                insUserP.Enabled = true; //Search only enable users

                // Create a PrincipalSearcher and assign a query to it.
                var search = new PrincipalSearcher();
                search.QueryFilter = insUserP;

                // Iterate over the found Principal objects.
                LogManager.Instance.Log(routeInfo, "ActiveDirectory", "GetList", "Ok", model.user, JsonConvert.SerializeObject(new { model.server, model.ssl, model.user, model.container, model.approveHash }));
                // Select and ToList enumerate FindAll here, so the directory query runs inside the
                // try and its errors reach the catch below.
                return search.FindAll().Select(m => new[] { m.SamAccountName, m.DisplayName }).ToList();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log(routeInfo, "ActiveDirectory", "GetList", "Failed", model.user, JsonConvert.SerializeObject(new { model.server, model.ssl, model.user, model.container, model.approveHash, ex.Message }));
                throw;
            }
        }
    }
}
