/*
 * Round-trip tests of AesProvider, once with a fixed key and IV and once with an IV that the
 * provider picks and stores with the ciphertext.
 */
using System.Text;
using BLL.ApplicationLicense;
using Xunit;

namespace BLL.Tests
{
    public class AesProviderTests
    {
        [Fact]
        public void EncryptThenDecryptGivesThePlainTextBack()
        {
            var key = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");
            var iv = Encoding.ASCII.GetBytes("fedcba9876543210");
            var plain = Encoding.UTF8.GetBytes("licence request");
            var cipher = AesProvider.EncryptStringToBytes_Aes(plain, key, iv);
            // The 15-byte plain text pads to a single 16-byte AES block.
            Assert.Equal(16, cipher.Length);
            Assert.Equal(plain, AesProvider.DecryptStringFromBytes_Aes(cipher, key, iv));
        }

        [Fact]
        public void EncryptWithIvPrependsARandomIvAndDecryptsBack()
        {
            var key = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");
            var plain = Encoding.UTF8.GetBytes("licence request");
            var a = AesProvider.EncryptStringToBytes_Aes_WithIV(plain, key);
            // The 32 bytes are a 16-byte IV followed by the one 16-byte cipher block.
            Assert.Equal(32, a.Length);
            // Two encryptions of the same text differ, so the IV is not fixed.
            Assert.NotEqual(a, AesProvider.EncryptStringToBytes_Aes_WithIV(plain, key));
            Assert.Equal(plain, AesProvider.DecryptStringFromBytes_Aes_WithIV(a, key));
        }
    }
}
