/*
 * Builds the request a client sends to obtain a license, and holds the shared RSA helpers.
 * GetSystemInfo reads this machine's identity through SystemInfo, encrypts it with a fresh AES key
 * and IV, and encrypts that key and IV with the embedded RSA public key. It returns both blocks
 * length-prefixed in base64 and hands the AES key and IV back through its ref parameters.
 * KeyGenerator creates RSA key pairs and converts them to and from XML, CryptoProvider wraps RSA
 * encryption and SHA-512 signing, and SystemInfo reads hardware and OS identifiers through WMI.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.IO;
using System.Web.Security;
using System.Web.Script.Serialization;


namespace BLL.ApplicationLicense
{
    public class LicenseManager
    {
        /// <summary>
        /// تابعی که اطلاعات سیستم را به صورت رمز شده ارائه می دهد
        /// </summary>
        public static string GetSystemInfo(ref byte[] Key, ref byte[] IV)
        {
            var publicKeyA = KeyGenerator.GetKeyFromString(publicKey);

            var systemInfo = new SystemInfo();

            using (Aes aesAlg = Aes.Create())
            {
                // A 256-bit key is 32 bytes and the IV is 16, so the RSA input below is 48 bytes,
                // key first, then IV. Whoever decrypts it must split it at offset 32.
                aesAlg.KeySize = 256;
                aesAlg.GenerateIV();
                aesAlg.GenerateKey();
                var aesdata = new byte[(aesAlg.Key.Length + aesAlg.IV.Length)];
                System.Buffer.BlockCopy(aesAlg.Key, 0, aesdata, 0, aesAlg.Key.Length);
                System.Buffer.BlockCopy(aesAlg.IV, 0, aesdata, aesAlg.Key.Length, aesAlg.IV.Length);

                // The same key and IV go back to the caller through the ref parameters, so the
                // caller can later decrypt data encrypted under them.
                Key = aesAlg.Key;
                IV = aesAlg.IV;
                
                // Only the short key material goes through RSA, since RSA can encrypt only an
                // input shorter than its key. The SystemInfo JSON, which may be longer, goes
                // through AES instead.
                var ciphertext = CryptoProvider.encrypt(aesdata, publicKeyA);
                var ciphertextAes = AesProvider.EncryptStringToBytes_Aes(systemInfo.GetEncoded(), aesAlg.Key, aesAlg.IV);

                string final = "";
                using (var output = new MemoryStream())
                {
                    using (var writer = new BinaryWriter(output))
                    {
                        // Uses the same two-block layout, an Int32 length followed by bytes, that
                        // SaveCustomeLicense and ValidateLicense read.
                        writer.Write(ciphertext.Length);
                        writer.Write(ciphertext);
                        writer.Write(ciphertextAes.Length);
                        writer.Write(ciphertextAes);
                        writer.Flush();
                    }
                    output.Flush();
                    final = Convert.ToBase64String(output.ToArray());
                }
                return final;

            }
        }

        /// <summary>
        /// The XML form of RSAParameters, as KeyGenerator writes it, parsed by GetKeyFromString. It
        /// holds only Exponent and Modulus, so it can encrypt and verify but cannot decrypt or
        /// sign.
        /// </summary>
        public static string publicKey = @"<?xml version=""1.0"" encoding=""utf-16""?>
<RSAParameters xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <Exponent>AQAB</Exponent>
  <Modulus>v23YoTLqBHLOgJWPMUD1xhOQsobMuJTyrSSgnfMgQY8t593/r3bQ4h4m6UdgiLa7YA+hjjqys3QlSTm4Zi3f21v91psMjqS5hHpgAd0/V+JxXgCF97VFtE8yNKN4PaVcPgbLE50CUOHSa+6DWwHvAHiwy9fqCBhaT6sAkjV0HGLF/CR+zWdq8YASDnx1RnfUey8ORSoyFgbZEXGrs5LmQtg14aDCBkmc80BjBgRJzmcQvjKL2dGB9XJfXpA2esA9b0wgUoZdRHD5GQku7tjbUKN1MbrFsbVPjB3xIKSOsEZay09rAdTzTZdL1441dR4pNVYVC2ymc4O0h6Y+dnUCQQ==</Modulus>
</RSAParameters>";
    }


    public class KeyGenerator
    {

        /// <summary>
        /// Makes a new key pair of the given size and keeps it both as RSAParameters and as XML
        /// strings. The private string includes the private exponent and primes.
        /// </summary>
        public KeyGenerator(int keySize)
        {
            
            var rsa = new RSACryptoServiceProvider(keySize);
            
            privKey = rsa.ExportParameters(true);
            pubKey = rsa.ExportParameters(false);
            
            var sw = new System.IO.StringWriter();
            var xs = new System.Xml.Serialization.XmlSerializer(typeof(RSAParameters));
            xs.Serialize(sw, pubKey);
            pubKeyString = sw.ToString();
             sw = new System.IO.StringWriter();
            xs = new System.Xml.Serialization.XmlSerializer(typeof(RSAParameters));
            xs.Serialize(sw, privKey);
            privKeyString = sw.ToString();
        }

        /// <summary>
        /// Reverses the XML serialization in the constructor. The input must be an XML
        /// RSAParameters document such as publicKey.
        /// </summary>
        public static RSAParameters GetKeyFromString(string pubKeyString)
        {
            var sr = new StringReader(pubKeyString);
            var xs = new System.Xml.Serialization.XmlSerializer(typeof(RSAParameters));
            return  (RSAParameters)xs.Deserialize(sr);
        }


        public RSAParameters privKey
        {
            get;set;
        }

        public RSAParameters pubKey
        {
            get; set;
        }

        public string pubKeyString
        {
            get; set;
        }
        public string privKeyString
        {
            get;set;
        }
    }
    public class CryptoProvider {

        public static byte[] encrypt(byte[] input, RSAParameters pubKey)
        {
            var publicKeyA = new RSACryptoServiceProvider();
            publicKeyA.ImportParameters(pubKey);

            // Passing false selects PKCS#1 v1.5 padding instead of OAEP. decrypt uses the same
            // setting, so both sides must agree on it.
            return publicKeyA.Encrypt(input, false);
        }

        public static byte[] decrypt(byte[] input, RSAParameters privKey)
        {
            var privateKeyA = new RSACryptoServiceProvider();
            privateKeyA.ImportParameters(privKey);
            
            return privateKeyA.Decrypt(input, false);
        }
        
        public static byte[] sign(byte[] input, RSAParameters privKey)
        {
            var privateKeyA = new RSACryptoServiceProvider();
            privateKeyA.ImportParameters(privKey);
            
            
            // Signs a SHA-512 hash of the input. verify must use the same hash over exactly the
            // same bytes, or it returns false.
            return privateKeyA.SignData(input, CryptoConfig.MapNameToOID("SHA512"));

        }

        public static bool verify(byte[] input, RSAParameters pubKey, byte[] sign)
        {
            var publicKeyA = new RSACryptoServiceProvider();
            publicKeyA.ImportParameters(pubKey);
            
            
            return publicKeyA.VerifyData(input, CryptoConfig.MapNameToOID("SHA512"), sign);
        }

    }

    /// <summary>
    /// Reads the machine's CPU, disk, network and OS identifiers when constructed, and serializes
    /// to UTF-8 JSON the same way License does. The username and count properties are not filled
    /// here.
    /// </summary>
    public class SystemInfo
    {
        public string CpuId { get; set; }
        public string HddId { get; set; }
        public string MAC { get; set; }
        public string OS { get; set; }
        public string CustomerId { get; set; }
        public string CurrentUsername { get; set; }
        public int ChartsCount { get; set; }
        public int DataSourcesCount { get; set; }
        public int UsersCount { get; set; }
        public bool CanUseUserVariable { get; set; }
        public SystemInfo()
        {
            CpuId = GetCpuId();
            HddId = GetHddId();
            MAC = GetMacAddress();
            OS = GetOs();
            // The CustomerId appSetting must exist, because calling ToString on a missing value
            // throws.
            CustomerId = System.Configuration.ConfigurationManager.AppSettings["CustomerId"].ToString();
        }

        public byte[] GetEncoded()
        {
            return UTF8Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(this));
        }

        public static SystemInfo CreateFromByte(byte[] input)
        {
            string json = UTF8Encoding.UTF8.GetString(input);
            return new JavaScriptSerializer().Deserialize<SystemInfo>(json);
        }

        public override string ToString()
        {
            return $"[SystemInfo] CpuId:{CpuId}, HddId: {HddId}, MAC: {MAC}, OS: {OS}, CustomerId: {CustomerId}";
        }

        /// <summary>
        /// Returns the address of the first Ethernet interface in enumeration order, skipping
        /// wireless and other types. If there is none, it returns HASNOINTERFACE.
        /// </summary>
        public static string GetMacAddress()
        {
            string macAddresses = "HASNOINTERFACE";

            foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                    {
                        macAddresses = nic.GetPhysicalAddress().ToString();
                        break;
                    }
            }

            return macAddresses;
        }


        public static string GetCpuId()
        {
            // Each WMI getter returns "NOINFO" when its query fails, after logging the exception.
            // With several processors, the last one listed wins.
            String Id = "NOINFO";
            try
            {
                var mbs = new System.Management.ManagementObjectSearcher("select * from Win32_Processor");
                foreach (System.Management.ManagementObject mo in mbs.Get())
                {
                    Id = mo["ProcessorId"].ToString();
                }
            }
            catch (Exception ex){
                Process.Debugger.LogString("### SystemInfo cant get cpu info");
                BLL.Process.Debugger.LogException(ex);
            }
            return Id;
        }

        public static string GetHddId()
        {
            String Id = "NOINFO";
            try
            {
                var mbs = new System.Management.ManagementObjectSearcher("select * from Win32_DiskDrive");
                foreach (System.Management.ManagementObject mo in mbs.Get())
                {
                    // Only fixed disks count, and the last one listed wins. The id is the
                    // interface type and the model joined by a hyphen.
                    if (mo["MediaType"].ToString().Equals("Fixed hard disk media"))
                    {
                        Id = mo["InterfaceType"].ToString() + "-" + mo["Model"].ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                Process.Debugger.LogString("### SystemInfo cant get hdd info");
                BLL.Process.Debugger.LogException(ex);
            }
            return Id;
        }
        public static string GetOs()
        {
            String Id = "NOINFO";
            try
            {
                var mbs = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                foreach (System.Management.ManagementObject mo in mbs.Get())
                {
                    // Caption and build number are joined with no separator. License.Validate
                    // compares this whole string, so an OS update that changes the build number
                    // breaks the match.
                    Id = mo["Caption"].ToString() + mo["BuildNumber"].ToString();
                }
            }
            catch (Exception ex)
            {
                Process.Debugger.LogString("### SystemInfo cant get os info");
                BLL.Process.Debugger.LogException(ex);
            }

            return Id;
        }
    }    
}
