/*
 * Tests the licensing pieces: the licence request built from local system info, signature checks
 * against the vendor public key, binding of a licence to CPU, disk and OS ids, and the client
 * manager's state when no licence is stored.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using BLL.ApplicationLicense;
using Xunit;

namespace BLL.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void LicenceRequestCarriesTheCustomerIdUnderTheReturnedAesKey()
        {
            byte[] key = null, iv = null;
            // GetSystemInfo fills key and iv through its ref parameters. It returns Base64 of two
            // length-prefixed blocks: a 256-byte wrapped key, then the system info encrypted with
            // AES under that key and iv.
            var request = Convert.FromBase64String(LicenseManager.GetSystemInfo(ref key, ref iv));
            using (var reader = new BinaryReader(new MemoryStream(request)))
            {
                var wrappedKey = reader.ReadBytes(reader.ReadInt32());
                var info = reader.ReadBytes(reader.ReadInt32());
                Assert.Equal(256, wrappedKey.Length);
                var system = SystemInfo.CreateFromByte(AesProvider.DecryptStringFromBytes_Aes(info, key, iv));
                Assert.Equal("TEST-CUSTOMER", system.CustomerId);
            }
        }

        [Fact]
        public void LicenceSignedByAnotherKeyIsRefusedByTheVendorKey()
        {
            var licence = new License { CustomerId = "TEST-CUSTOMER", EndTime = DateTime.Now.AddYears(1), SecurityCert = true }.GetEncoded();
            // A freshly generated 2048-bit key pair signs the encoded licence. Its own public key
            // verifies the signature, but LicenseManager.publicKey rejects it.
            var forger = new KeyGenerator(2048);
            var signature = CryptoProvider.sign(licence, forger.privKey);
            Assert.True(CryptoProvider.verify(licence, forger.pubKey, signature));
            Assert.False(CryptoProvider.verify(licence, KeyGenerator.GetKeyFromString(LicenseManager.publicKey), signature));
        }

        /// <summary>
        /// Each of CPU, disk and OS must match the licence; the all-NOINFO machine is accepted even
        /// though the licence names CPU1, HDD1 and OS1.
        /// </summary>
        [Theory]
        [InlineData("CPU1", "HDD1", "OS1", true)]
        [InlineData("CPU2", "HDD1", "OS1", false)]
        [InlineData("CPU1", "HDD2", "OS1", false)]
        [InlineData("CPU1", "HDD1", "OS2", false)]
        [InlineData("NOINFO", "NOINFO", "NOINFO", true)]
        public void LicenceIsBoundToTheMachineHardware(string cpu, string hdd, string os, bool valid)
        {
            var licence = new License { CpuId = "CPU1", HddId = "HDD1", OS = "OS1", CustomerId = "TEST-CUSTOMER" };
            // GetUninitializedObject builds SystemInfo without running any constructor, so only
            // the four fields set next carry values.
            var system = (SystemInfo)FormatterServices.GetUninitializedObject(typeof(SystemInfo));
            system.CpuId = cpu; system.HddId = hdd; system.OS = os; system.CustomerId = "TEST-CUSTOMER";
            Assert.Equal(valid, licence.Validate(system));
        }

        [Fact]
        public void WithoutAStoredLicenceTheManagerIsInvalidAndForcesSignOut()
        {
            // With no stored licence the singleton is invalid and has no License.
            // ExceptionIfNotValid then throws with forceSignout set.
            var manager = ClientLicenseManager.GetInstance();
            Assert.False(manager.Valid);
            Assert.Null(manager.License);
            var ex = Assert.Throws<BLL.Process.SolmerioException>(() => manager.ExceptionIfNotValid());
            Assert.True(ex.forceSignout);
        }
    }
}
