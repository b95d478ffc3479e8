/*
 * Checks server certificates for TLS, with a pinning override: a SHA-256 over the chain's raw
 * certificate data can be approved in advance, and a matching certificate is then accepted even
 * when it fails the checks. Validate builds the chain with online revocation checking and then
 * tests key usage, whether the chain certificates above the leaf carry a CA basic constraint, and
 * whether the host matches the SAN or the common name. It logs failures through LogManager, and it
 * also logs an acceptance by approved hash. getCertCallback wraps a lighter check, Verify plus the
 * name-mismatch flag, in a RemoteCertificateValidationCallback that uses the same hash override.
 */
using BLL.Log;
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BLL.Security
{
    public class CertificateTools
    {
        /// <summary>
        /// Builds a chain with the default policy and joins each element's hex raw data, from the
        /// leaf outward. It returns the Base64 SHA-256 of that text, which is 44 characters long,
        /// so it never equals the empty string used in place of a null approved hash. Intermediates
        /// and root are part of the hash, so the same leaf gives a different value when a different
        /// chain is built.
        /// </summary>
        public static string computeHash(System.Security.Cryptography.X509Certificates.X509Certificate2 xcert)
        {


            X509Chain x509Chain = new X509Chain();
            x509Chain.Build(xcert);

            var st1 = "";
            var enu = x509Chain.ChainElements.GetEnumerator();
            while (enu.MoveNext())
            {
                X509ChainElement n = enu.Current;
                st1 += n.Certificate?.GetRawCertDataString();

            }
            var sha256 = new System.Security.Cryptography.SHA256CryptoServiceProvider();
            var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(st1));
            return Convert.ToBase64String(hash);
        }
        /// <summary>
        /// The callback accepts a certificate when Verify passes and the policy errors lack
        /// RemoteCertificateNameMismatch. Otherwise it accepts only if the chain hash equals
        /// approvedHash. Other sslPolicyErrors flags are not checked beyond what Verify itself
        /// does.
        /// </summary>
        public System.Net.Security.RemoteCertificateValidationCallback getCertCallback(string approvedHash)
        {

            return (s, certificate, chain, sslPolicyErrors) =>
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 xcert = new X509Certificate2(certificate);
                var result = xcert.Verify()
                    && (sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) == 0;
                var HashInFly = computeHash(xcert);
                if (!result)
                    if (HashInFly.Equals(approvedHash ?? ""))
                    {
                        return true;
                    }
                return result;
            };
        }
        /// <summary>
        /// Ordinal, case-sensitive match of a name against the host. A wildcard counts only as the
        /// first character, and then both names need the same label count, more than two labels and
        /// equal labels after the first. Example: "*.a.b" against "x.a.b" compares "a.b" with "a.b"
        /// and gives true, while "*.a.b" against "a.b" fails on 3≠2 labels.
        /// </summary>
        static  bool checkIdentifierNames(string commonName, string host)
        {
            if (string.IsNullOrEmpty(commonName)) return false;
            if (string.IsNullOrEmpty(host)) return false;
            if (commonName.Contains("*"))
            {
                if (commonName[0] != '*') return false;
                List<string> commonNameArr =commonName.Split(new string[] { "."}, StringSplitOptions.RemoveEmptyEntries).ToList();
                List<string> commonhostArr = host.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (commonNameArr.Count <= 2) return false;
                if (commonNameArr.Count != commonhostArr.Count) return false;
                commonNameArr.RemoveAt(0);
                commonhostArr.RemoveAt(0);
                return string.Join(".", commonNameArr) == string.Join(".", commonhostArr);

            }
            else
                return commonName == host;

        }
        /// <summary>
        /// Returns true if every check passes or if the chain hash equals approveHash. xcert is
        /// assigned before any check, so callers get the certificate even on failure. routeInfo,
        /// EntityType and logObj only feed the log entries.
        /// </summary>
        public static bool Validate(X509Certificate certificate, out X509Certificate2 xcert,  string host, string approveHash, BLL.Log.LogManager.RouteInfo routeInfo, string EntityType, object logObj)
        {


            xcert = new X509Certificate2(certificate);
            var x509Chain = new X509Chain();
            // Because revocation is checked online over the entire chain, Build can fail when
            // revocation servers are unreachable. Those status messages land in errors like any
            // other chain fault.
            x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            x509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            var result = x509Chain.Build(xcert);
            List<string> errors = new List<string>();
            if (!result)

            
                errors.AddRange(x509Chain.ChainStatus.Select(m => m.StatusInformation).ToList());
            string SubjectAlternativeName = string.Empty;
            string AdvancedAccessInfo = string.Empty;
            string CertificatePolicies = string.Empty;
            System.Security.Cryptography.X509Certificates.X509Extension keyUsageExtension = null;
            var enu = xcert.Extensions.GetEnumerator();
            while (enu.MoveNext())
            {
                X509Extension n = enu.Current;
                if (n.Oid.Value == "2.5.29.17")
                {
                    SubjectAlternativeName = n.Format(false);
                }
                if (n.Oid.Value == "2.5.29.19")
                {
                    AdvancedAccessInfo = n.Format(false);
                }
                if (n.Oid.Value == "2.5.29.15")
                {
                    CertificatePolicies = n.Format(false);
                    keyUsageExtension = n;
                }
            }

            //checking for purpose
            bool keyUsageValid = false;
            var keyUsageValue = "";
            // A missing key usage extension leaves keyUsageValid false, so the certificate fails
            // and the message shows an empty KeyUsages. Any one of key agreement, key encipherment
            // or digital signature is enough to pass.
            if (keyUsageExtension != null)
            {
                X509KeyUsageExtension keyUsage = (X509KeyUsageExtension)keyUsageExtension;
                keyUsageValid = keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.KeyAgreement)
                              || keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.KeyEncipherment)
                              || keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature);
                keyUsageValue = keyUsage.KeyUsages.ToString();

            }

            if (!keyUsageValid)
                errors.Add("Does NOT have valid purpose,  KeyUsages = " + keyUsageValue);


            //check basic constraint subject type = CA
            bool caPathValid = checkCaPath(x509Chain);
            //check basic constraint subject type = CA
            if (!caPathValid)
                errors.Add("CA Path Not contain Basic Constraints [Subject Type=CA]");

            bool nameValid = checkIdentifier(xcert.GetNameInfo(X509NameType.SimpleName, false), SubjectAlternativeName, host);
            if (!nameValid)
                errors.Add("Mismatch Name");
            // Chain build, name, CA path and key usage must all hold. The failure is logged before
            // the hash override runs, so a later acceptance still leaves a record of the errors.
            result = result && nameValid && caPathValid && keyUsageValid;
            if (!result)
            {
                BLL.Log.LogManager.Instance.Log(routeInfo, EntityType, BLL.Log.LogManager.Operation.CheckCertificate, "Failed", null, Newtonsoft.Json.JsonConvert.SerializeObject(new { errors, log = logObj, sn = xcert.SerialNumber, Issuer = xcert.Issuer, Subject = xcert.Subject }));
            }

            // The approved hash is consulted only after a failure, and a match is logged as
            // AcceptInvalidCertificate before returning true.
            var HashInFly = computeHash(xcert);
            if (!result)
            {

                if (HashInFly.Equals(approveHash ?? ""))
                {
                    BLL.Log.LogManager.Instance.Log(routeInfo, EntityType, BLL.Log.LogManager.Operation.AcceptInvalidCertificate, "Ok", null, Newtonsoft.Json.JsonConvert.SerializeObject(new {  log = logObj, sn = xcert.SerialNumber, Issuer = xcert.Issuer, Subject = xcert.Subject }));

                    return true;

                }

            }

            return result;
        }

        /// <summary>
        /// Starts at index 1 to skip the leaf, except in a one-element chain, where the lone
        /// certificate must itself be a CA. Example: a chain of leaf, intermediate and root checks
        /// indexes 1 and 2, and either one lacking Subject Type=CA fails the path.
        /// </summary>
        static bool checkCaPath(X509Chain c) {

            for (int i = c.ChainElements.Count == 1 ? 0 : 1; i < c.ChainElements.Count; i++)
            {
                if (!checkCaBasicConstraint(c.ChainElements[i]))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Splits the basic constraints display text on commas into name=value pairs and returns
        /// true only if a "Subject Type" entry equals "CA". A missing extension, or a missing
        /// Subject Type entry, gives false. The check relies on those literal labels appearing in
        /// the formatted text.
        /// </summary>
        static bool checkCaBasicConstraint(X509ChainElement xcert) {
            string BasicConstraints = string.Empty;
            var enu = xcert.Certificate.Extensions.GetEnumerator();
            while (enu.MoveNext())
            {
                X509Extension n = enu.Current;
                //https://oidref.com/2.5.29.19
                if (n.Oid.Value == "2.5.29.19")
                {
                    BasicConstraints = n.Format(false);
                }
            }
            if (string.IsNullOrEmpty(BasicConstraints)) return false;
            var values = BasicConstraints.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries)

                            .Select(m => m.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries))
                            .Select(m => new { name = m[0].Trim(), value = m[1].Trim() }).Where(m => m.name == "Subject Type").Select(m => m.value).ToList();
            if (values.Count == 0)
                return false;
            else if (values.Any(m => m == "CA"))
                return true;
            else
                return false;

        }
        /// <summary>
        /// ip becomes true when the SAN lists any DNS or IP entry, and dns when one of them matches
        /// the host (DNS names by the wildcard rules, IP addresses by exact text). Tracing the ifs:
        /// if the SAN has entries the result equals dns and the common name is ignored; if it has
        /// none the result equals the common name match. Example: CN x.a.b, SAN DNS y.a.b and host
        /// x.a.b give false.
        /// </summary>
        static bool checkIdentifier(string commonName, string sanNames, string host)
        {
            var commonNames = checkIdentifierNames(commonName, host);

            bool ip = false;
            bool dns = false;
            if (!string.IsNullOrEmpty(sanNames))
            {
                // " 2.5.29.17"  "SAN" Subject Alternative Name
                var ids = sanNames.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries)

                            .Select(m => m.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries))
                            .Select(m => new { name = m[0].Trim(), value = m[1].Trim() });
                List<string> DNSNames = ids.Where(m => m.name == "DNS Name").Select(m => m.value).ToList();
                ip = DNSNames.Count > 0;
                dns = DNSNames.Any(m => checkIdentifierNames(m, host));
                List<string> IPAddresses = ids.Where(m => m.name == "IP Address").Select(m => m.value).ToList();
                ip = ip || IPAddresses.Count > 0;
                dns = dns || IPAddresses.Any(m => m == host);
            }



            bool result = false;
            if (!commonNames && !dns)
                result = false;
            if (commonNames && !ip)
                result = true;
            if (ip && !dns)
                result = false;
            if (ip && dns)
                result = true;
            return result;
        }

    }
}
