/*
 * Encrypts and decrypts strings and byte arrays with AES through AesProvider. One static key and
 * IV are shared by all four methods, so only values produced with these fields can be turned back.
 * The string pair wraps the byte operations in UTF-8 and Base64. Every method logs success or
 * failure when route info is given, and rethrows any error.
 */
using BLL;
using BLL.ApplicationLicense;
using BLL.Log;
using EDMs;
using System;
using System.Linq;
using System.Text;

namespace BLL.Security
{
    public class Obfuscator
    {
        /// <summary>
        /// Read once as UTF-8 bytes. AES accepts keys of 16, 24 or 32 bytes and a 16-byte IV, so
        /// edits must keep a valid byte length, and any change leaves earlier output undecryptable.
        /// </summary>
        static byte[] obfuscatorKey = Encoding.UTF8.GetBytes("REPLACE_WITH_32_BYTE_KEY_0000000");
        static byte[] obfuscatorIV = Encoding.UTF8.GetBytes("REPLACE_16B_IV00");


        public static string Obfuscate(string input, LogManager.RouteInfo info)
        {
            try
            {
                // Null and empty strings are returned unchanged, without logging.
                if (string.IsNullOrEmpty(input))
                    return input;
                // The result is Base64 text, which is the only format the string decrypt overload
                // accepts.
                var code = Convert.ToBase64String(AesProvider.EncryptStringToBytes_Aes(Encoding.UTF8.GetBytes(input), obfuscatorKey, obfuscatorIV).ToArray());
                if (info != null)
                    LogManager.Instance.Log(info?.username, info?.agent, info?.ip, "Obfuscator", "Obfuscate", "Ok");
                return code;
            }
            catch (Exception)
            {
                if (info != null)
                    LogManager.Instance.Log(info?.username, info?.agent, info?.ip, "Obfuscator", "Obfuscate", "Failed");
                // throw; keeps the original stack trace after the failure is logged.
                throw;
            }



        }

        public static string DeObfuscate(string input, LogManager.RouteInfo info)
        {
            try
            {
                if (string.IsNullOrEmpty(input))
                    return input;

                // Invalid Base64 throws FormatException here. That error, like any decryption
                // error, is logged and rethrown.
                var bytes = AesProvider.DecryptStringFromBytes_Aes(Convert.FromBase64String(input), obfuscatorKey, obfuscatorIV);
                var code = Encoding.UTF8.GetString(bytes.ToArray());
                if (info != null)
                    LogManager.Instance.Log(info?.username, info?.agent, info?.ip, "Obfuscator", "DeObfuscate", "Ok");
                return code;
            }
            catch (Exception)
            {
                if (info != null)
                    LogManager.Instance.Log(info?.username, info?.agent, info?.ip, "Obfuscator", "DeObfuscate", "Failed");
                throw;
            }
        }


        public static byte[] Obfuscate(byte[] input, LogManager.RouteInfo info)
        {
            try
            {
                // Only null short-circuits; an empty array still goes through encryption.
                if (input == null)
                    return input;
                var code = AesProvider.EncryptStringToBytes_Aes(input, obfuscatorKey, obfuscatorIV);
                if (info != null)
                    LogManager.Instance.Log(info?.username, info?.agent, info?.ip, "Obfuscator", "Obfuscate", "Ok");
                return code.ToArray();

            }
            catch (Exception)
            {
                if (info != null)
                    LogManager.Instance.Log(info?.username, info?.agent, info?.ip, "Obfuscator", "Obfuscate", "Failed");
                throw;
            }



        }

        public static byte[] DeObfuscate(byte[] input, LogManager.RouteInfo info)
        {
            try
            {
                if (input == null)
                    return input;

                var bytes = AesProvider.DecryptStringFromBytes_Aes(input, obfuscatorKey, obfuscatorIV);
                if (info != null)
                    LogManager.Instance.Log(info?.username, info?.agent, info?.ip, "Obfuscator", "DeObfuscate", "Ok");

                return bytes.ToArray();
            }
            catch (Exception)
            {
                if (info != null)
                    LogManager.Instance.Log(info?.username, info?.agent, info?.ip, "Obfuscator", "DeObfuscate", "Failed");
                throw;
            }
        }





    }
}
