/*
 * Wraps AES for byte arrays in two layouts. In the first, the caller supplies the key and IV. In
 * the second, encryption makes a random IV and stores it as the first 16 bytes of the output, and
 * the matching decrypt reads it back from there. Both encrypt paths push bytes through a
 * write-mode CryptoStream into a memory buffer, and both decrypt paths pull from a read-mode
 * CryptoStream in 1024-byte chunks. All other cipher settings are the Aes.Create defaults (CBC
 * with PKCS7 padding), so data must be decrypted by the partner of the method that encrypted it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace BLL.ApplicationLicense
{
    public class AesProvider
    {
        /// <summary>
        /// The output is a whole number of 16-byte AES blocks because padding is always added, so
        /// 20 input bytes give 32 bytes and 32 input bytes give 48. A null or empty input, key or
        /// IV throws ArgumentNullException.
        /// </summary>
        public static byte[] EncryptStringToBytes_Aes(byte[] plainText, byte[] Key, byte[] IV)
        {
            // Check arguments.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("IV");
            byte[] encrypted;

            // Create an Aes object
            // with the specified key and IV.
            using (Aes aesAlg = Aes.Create())
            {
                // The key must be 16, 24 or 32 bytes and the IV 16 bytes, or these setters throw.
                aesAlg.Key = Key;
                aesAlg.IV = IV;
                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(plainText, 0, plainText.Length);
                        // Flush does not write the padded last block. That block is written when
                        // the using block disposes the CryptoStream, which is why ToArray is read
                        // only after the inner using has closed.
                        csEncrypt.Flush();
                    }
                    encrypted = msEncrypt.ToArray();
                }
            }
            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        /// <summary>
        /// Reverses EncryptStringToBytes_Aes, so the same key and IV must be passed. A wrong key or
        /// damaged data usually fails while the padding is being removed, which throws
        /// CryptographicException.
        /// </summary>
        public static byte[] DecryptStringFromBytes_Aes(byte[] cipherText, byte[] Key, byte[] IV)
        {
            // Check arguments.
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("IV");

            // Create an Aes object
            // with the specified key and IV.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                // Create a decryptor to perform the stream transform.
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (MemoryStream originalMsDecrypt = new MemoryStream())
                        {
                            byte[] b = new byte[1024];
                            // Read returns 0 only at the end of the decrypted data. Until then the
                            // loop copies whatever each read returns into the result buffer, so no
                            // length needs to be known in advance.
                            int r = csDecrypt.Read(b, 0, b.Length);
                            while (r > 0)
                            {
                                originalMsDecrypt.Write(b, 0, r);
                                r = csDecrypt.Read(b, 0, b.Length);
                            }
                            csDecrypt.Flush();
                            return originalMsDecrypt.ToArray();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The caller gives no IV here. A fresh random one is made on each call and stored in front
        /// of the ciphertext, so the same input encrypts differently every time. For example, 20
        /// input bytes give 16 + 32 = 48 output bytes.
        /// </summary>
        public static byte[] EncryptStringToBytes_Aes_WithIV(byte[] plainText, byte[] Key)
        {
            // Check arguments.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");
            byte[] encrypted;

            // Create an Aes object
            // with the specified key.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.GenerateIV();
                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // The IV is written in clear before the CryptoStream is attached. The fixed 16
                    // equals the AES block size, which is the IV length GenerateIV produces.
                    msEncrypt.Write(aesAlg.IV, 0, 16);
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Leaving this using block disposes the CryptoStream, which writes the
                        // final padded block before ToArray reads the buffer.
                        csEncrypt.Write(plainText, 0, plainText.Length);
                    }
                    encrypted = msEncrypt.ToArray();
                }
            }

            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        /// <summary>
        /// Expects the layout made by EncryptStringToBytes_Aes_WithIV: 16 IV bytes followed by the
        /// ciphertext.
        /// </summary>
        public static byte[] DecryptStringFromBytes_Aes_WithIV(byte[] cipherText, byte[] Key)
        {
            // Check arguments.
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");

            // Create an Aes object
            // with the specified key.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    byte[] iv = new byte[16];
                    // After this read the stream position sits just past the IV, so the
                    // CryptoStream created below starts at the first ciphertext byte.
                    msDecrypt.Read(iv, 0, 16);
                    aesAlg.IV = iv;

                    // Create a decryptor to perform the stream transform.
                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (MemoryStream originalMsDecrypt = new MemoryStream())
                        {
                            byte[] b = new byte[1024];
                            int r = csDecrypt.Read(b, 0, b.Length);
                            while (r > 0)
                            {
                                originalMsDecrypt.Write(b, 0, r);
                                r = csDecrypt.Read(b, 0, b.Length);
                            }
                            try
                            {
                                return originalMsDecrypt.ToArray();
                            }
                            catch (Exception ex)
                            {
                                throw;
                            }
                        }
                    }
                }
            }

        }

    }
}
