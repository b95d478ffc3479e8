/*
 * Keeps one process-wide validated license, along with the operations that install it and check it
 * again. SaveCustomeLicense takes a base64 license blob and decrypts it with an AES key and IV
 * supplied by the caller. It then checks the RSA signature against LicenseManager.publicKey,
 * encrypts the license again under this class's own fixed key and IV, and stores it in the first
 * tbl_License row. ValidateLicense reads that row back along the reverse path, then checks the
 * machine, customer id, supported version and date window, throwing LicenseException at the first
 * failure. The private constructor runs ValidateLicense and records Valid and Message, and
 * GetInstance creates that object lazily under a lock.
 */
using EDMs;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using static BLL.ApplicationLicense.License;
using Configuration = System.Configuration;

namespace BLL.ApplicationLicense
{
    public sealed class ClientLicenseManager
    {
        /// <summary>
        /// Holds a flag, a severity taken from the three TYPE constants, and an HTML message.
        /// </summary>
        public class CustomerDept
        {
            public bool hasDept { get; set; }
            public int type { get; set; }
            public const int TYPE_INFO = 0;
            public const int TYPE_WARN = 1;
            public const int TYPE_DANGER = 2;
            public HtmlString message { get; set; }
        }

        /// <summary>
        /// The fixed key and IV used only for the stored copy of the license, so ValidateLicense
        /// can read it without the key and IV that were passed to SaveCustomeLicense. The strings
        /// are 32 and 16 ASCII characters, giving a 32-byte key and a 16-byte IV.
        /// </summary>
        private static byte[] obfuscatorKey = UTF8Encoding.UTF8.GetBytes("QFMRby0wEhsDhS74Um02URT14QIyV8iN");
        private static byte[] obfuscatorIV = UTF8Encoding.UTF8.GetBytes("6WZ5xTKYLMAuGtUF");

        /// <summary>
        /// Marked volatile so that a thread testing for null outside the lock in GetInstance sees a
        /// fully constructed object.
        /// </summary>
        private static volatile ClientLicenseManager instance;
        private static object syncRoot = new object();

        /// <summary>
        /// After base64 decoding, with CR LF pairs removed first, the input is: a little-endian
        /// Int32 length, that many cipher bytes, another Int32 length, then the signature bytes.
        /// The same layout is written back to the database.
        /// </summary>
        public static License SaveCustomeLicense(string license, byte[] Key, byte[] IV, BLL.Log.LogManager.RouteInfo routeInfo)
        {
            byte[] cipherText, signature;
            using (var input = new MemoryStream(Convert.FromBase64String(license.Trim().Replace("\r\n", ""))))
            {
                using (var reader = new BinaryReader(input))
                {
                    var cipherLength = reader.ReadInt32();
                    cipherText = new byte[cipherLength];
                    reader.Read(cipherText, 0, cipherLength);
                    var signLength = reader.ReadInt32();
                    signature = new byte[signLength];
                    reader.Read(signature, 0, signLength);
                }
            }
            try
            {
                // Decryption is logged as Ok or Failed with the caller's route info, and a failure
                // is rethrown after logging.
                cipherText = AesProvider.DecryptStringFromBytes_Aes(cipherText, Key, IV);
                Log.LogManager.Instance.Log(routeInfo.username, routeInfo.agent, routeInfo.ip, "LicenceManager", "Decrypt License", "Ok");
            }
            catch (Exception ex)
            {
                Log.LogManager.Instance.Log(routeInfo.username, routeInfo.agent, routeInfo.ip, "LicenceManager", "Decrypt License", "Failed");
                throw;
            }
            // The signature covers the decrypted JSON bytes, not the ciphertext, so the same byte
            // array feeds both the parser and the verify call.
            var customerLicense = License.CreateFromByte(cipherText);
            var rsaParameters = KeyGenerator.GetKeyFromString(LicenseManager.publicKey);
            if (!CryptoProvider.verify(cipherText, rsaParameters, signature))
            {
                throw new LicenseException("امضای داده‌ها معتبر نیست");
            }

            // Only the data part is encrypted again. The signature is stored exactly as received
            // so that ValidateLicense can verify it again after decrypting with the fixed key.
            var cipherTextObf = AesProvider.EncryptStringToBytes_Aes(cipherText, obfuscatorKey, obfuscatorIV);
            using (var output = new MemoryStream())
            {
                using (var writer = new BinaryWriter(output))
                {
                    writer.Write(cipherTextObf.Length);
                    writer.Write(cipherTextObf);
                    writer.Write(signature.Length);
                    writer.Write(signature);
                    writer.Flush();
                }
                output.Flush();
                var edm = new DashboardAppDataEntities();
                // Only the first row is used. If the table is empty a row is added; otherwise its
                // License value is overwritten, which also removes any error marker appended
                // earlier by LicenseException.
                var tbl_License = edm.tbl_License.FirstOrDefault();
                if (tbl_License == null)
                {
                    tbl_License = new tbl_License { License = "" };
                    edm.tbl_License.Add(tbl_License);
                }
                tbl_License.License = Convert.ToBase64String(output.ToArray());
                edm.SaveChanges();
            }
            return customerLicense;
        }

        /// <summary>
        /// Every failure path throws LicenseException, whose constructor appends a marker to the
        /// stored value. The checks run in this order: signature, machine, customer id, version
        /// support, date window, and last any marker found on entry.
        /// </summary>
        public static License ValidateLicense()
        {
            var edm = new DashboardAppDataEntities();
            var l    = edm.tbl_License.FirstOrDefault();
            if (l == null)
            {
                BLL.Process.Debugger.LogString("#### License Error", "شما جوازی برای استفاده از سامانه ندارید", "license is null");
                throw new LicenseException("شما جوازی برای استفاده از سامانه ندارید");
            }
            if (string.IsNullOrEmpty(l.License))
            {
                BLL.Process.Debugger.LogString("#### License Error", "شما جوازی برای استفاده از سامانه ندارید", "license is empty");

                throw new LicenseException("شما جوازی برای استفاده از سامانه ندارید");
            }
            
            byte[] cipherText=null;
            bool license_error = false;
            try
            {
                // A stored value carrying the marker is never valid base64. Base64 text is always
                // a multiple of 4 characters long, and the six marker characters add 2 to the
                // remainder (for example 88 + 6 = 94), so FromBase64String throws and the catch
                // path runs.
                cipherText = Convert.FromBase64String(l.License);
            }
            catch (Exception ex)
            {
                license_error = true;
                // Replace removes every copy of the marker, so a value marked several times still
                // decodes. license_error then makes the method fail at the end even if every other
                // check passes.
                cipherText = Convert.FromBase64String(l.License.Replace("eRr0r=", ""));
            }

            byte[] cipherObf, signature;
            using (var input = new MemoryStream(cipherText))
            {
                using (var reader = new BinaryReader(input))
                {
                    var cipherLength = reader.ReadInt32();
                    cipherObf = new byte[cipherLength];
                    reader.Read(cipherObf, 0, cipherLength);
                    var signLength = reader.ReadInt32();
                    signature = new byte[signLength];
                    reader.Read(signature, 0, signLength);
                }
            }
            try
            {
                cipherText = AesProvider.DecryptStringFromBytes_Aes(cipherObf, obfuscatorKey, obfuscatorIV);
            }
            catch (Exception ex)
            {
                throw;
            }
            var customerLicense = License.CreateFromByte(cipherText);
            var rsaParameters = KeyGenerator.GetKeyFromString(LicenseManager.publicKey);
            if (!CryptoProvider.verify(cipherText, rsaParameters, signature))
            {
                BLL.Process.Debugger.LogString("#### License Error","","digital sign not valid");

                throw new LicenseException("امضای داده‌ها معتبر نیست");
            }
            var systemInfo = new SystemInfo();
            
            // Compares the hardware fields recorded in the license with those read from this
            // machine.
            if (!customerLicense.Validate(systemInfo))
            {
               
                BLL.Process.Debugger.LogString("#### License Error", "system check error");
                

                throw new LicenseException("جواز موجود مربوط به سیستم شما نیست " + " .");
            }
            // The comparison ignores case, so the configured CustomerId may differ from the
            // license only in letter case.
            if (!customerLicense.CustomerId.Equals(systemInfo.CustomerId, StringComparison.InvariantCultureIgnoreCase))
            {
                BLL.Process.Debugger.LogString("#### License Error", "incorrect customer id");
                throw new LicenseException("شماره مشتری شما با شماره مشتری جواز متفاوت است");
            }
            if (!customerLicense.ValidateSupport())
            {
                throw new LicenseException("شما به دلیل نداشتن قرارداد پشتیبانی امکان استفاده از نسخه‌های جدید برنامه را ندارید.");
            }

            // The license is usable only while StartTime <= now <= EndTime, both compared against
            // local DateTime.Now.
            if (customerLicense.StartTime> DateTime.Now ||customerLicense.EndTime<DateTime.Now)
            {

                BLL.Process.Debugger.LogString("#### License Error", "incorrect time", $"CustomerLicense.EndTime {customerLicense.EndTime} CustomerLicense.StartTime {customerLicense.StartTime} DateTime.Now {DateTime.Now}" );

                throw new LicenseException("تاریج جواز استفاده شما گذشته است");
            }
            // This throw also appends a marker, so a marked license keeps being rejected until
            // SaveCustomeLicense stores a new one.
            if (license_error)
            {
                throw new LicenseException("لطفا دوباره جواز استفاده را از سرور دریافت نمایید");
            }


            return customerLicense;
           

        }

        /// <summary>
        /// Builds a JSON object of feature flags for the client. Each flag falls back to false when
        /// there is no instance or no license; f1 is read from app settings whatever the license
        /// says.
        /// </summary>
        public static string getSerializedForUi()
        {
            var license = ClientLicenseManager.GetInstance()?.License;
            var x = JsonConvert.SerializeObject(new {kpiApp = license?.kpiApp ??false,
            FormPrint = license?.FormPrint ?? false,
            FormVersion = license?.FormVersion ?? false,
            FormBatchMode=license?.FormBatchMode ?? false,
            Dax=license?.Dax ?? false,
            Api=license?.Api ?? false,
            CommentOnChart=license?.CommentOnChart ?? false,
            ChartLevelType = license?.ChartLevelType ?? false,
            RealMap= license?.RealMap ?? false,
            SecurityCert = license?.SecurityCert ?? false,
            SSO = license?.SSO ?? false,
            f1 = BLL.Process.CommonUtils.AppSettings.disableF1()
        });
            return x;
        }


        /// <summary>
        /// Clears the shared static field, whichever object this is called on, so the next
        /// GetInstance call builds and validates a new instance.
        /// </summary>
        public void clear()
        {
            instance = null;
        }


        public License License
        {
            get; internal set;
        }
        public bool Valid
        {
            get; set;
        }
        public string Message
        {
            get;set;
        }

        /// <summary>
        /// Never lets an exception escape. On any failure Valid stays false and Message holds text
        /// for the user: the LicenseException message, or a generic one for any other exception.
        /// </summary>
        ClientLicenseManager()
        {
            lastCreateTime = DateTime.Now;
            try
            {
                BLL.Process.Debugger.LogString("", "", "", "debug", "login", "create license", "","");
                License = ValidateLicense();

                // These three flags are overwritten after validation, the first two from
                // appSettings and kpiApp from useKpiForm, so the values inside the signed license
                // are not used. A missing setting counts as false, but a value bool.Parse rejects
                // lands in the generic catch and leaves Valid false.
                License.SmsChartDatePartition = bool.Parse(Configuration.ConfigurationManager.AppSettings["SmsChartDatePartition"]?.ToString() ?? "false");
                License.DatasourceMetadata = bool.Parse(Configuration.ConfigurationManager.AppSettings["DatasourceMetadata"]?.ToString() ?? "false");
                License.kpiApp = BLL.Process.CommonUtils.AppSettings.useKpiForm();

                Valid = License != null;
            }
            catch (LicenseException ex)
            {
                Message = ex.Message;
                BLL.Process.Debugger.LogString("###### License error " + ex.Message);
            }
            catch (Exception ex)
            {
                Message = "مجوز ذخیره شده در برنامه معتبر نیست";
                BLL.Process.Debugger.LogString("###### License error " + ex.Message);
            }
        }

        //singleton with initialize
        public static ClientLicenseManager GetInstance(bool forceRefresh=false)
        {
            
                // Once an instance exists, this test skips the lock. A forced refresh rebuilds
                // only when the current instance is at least 24 hours old: one built at 08:00 and
                // refreshed at 20:00 is 12 hours old, so the same instance is returned.
                if (instance == null || forceRefresh)
                {
                    bool create = false;

                    
                        if (forceRefresh && instance != null)
                        {
                            create = (DateTime.Now - instance.lastCreateTime).TotalHours >= 24;
                        }
                    
                    lock (syncRoot)
                    {
                        // Checked again inside the lock, so two threads that both saw null create
                        // only one instance.
                        if (instance == null || create)
                        {
                            instance = new ClientLicenseManager();
                        }
                    }
                }
          
            return instance;
        }

        public bool CanUseOlap
        {
            get
            {
                // Data source kinds are matched by their enum position as stored in
                // DataSourceTypes, so OLAP is the number 3 and WEB_SERVICE is 4.
                return License.DataSourceTypes.Contains((int)License.DataSourceType.OLAP);
            }
        }

        public bool CanUseWebSevice
        {
            get
            {
                return License.DataSourceTypes.Contains((int)License.DataSourceType.WEB_SERVICE);
            }
        }

        /// <summary>
        /// Set in the constructor; GetInstance compares it with the current time to apply the
        /// 24-hour refresh rule.
        /// </summary>
        public DateTime lastCreateTime { get; private set; }

        /// <summary>
        /// Reads the static instance rather than this object, and throws with forceSignout set when
        /// that instance failed validation.
        /// </summary>
        public void ExceptionIfNotValid(){
            if (!instance.Valid) throw new Process.SolmerioException("Error", instance.Message) { forceSignout=true};
        }
       
    }


}
