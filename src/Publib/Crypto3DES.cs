/*
 * Encrypts and decrypts strings with single DES in ECB mode and zero padding, and carries the
 * result as Base64 text. It also holds three shared static key strings for different uses. Both
 * methods derive the same 8-byte key from a key string, so text encrypted with one key string
 * decrypts only with that same string. Any failure inside either method returns an empty string
 * instead of throwing.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Web.Security; 

namespace Publib
{
    public class Crypto3DES
    {
        public Crypto3DES()
        { }

        /// <summary>
        /// Both methods use this encoding for the key bytes and for the text, so they must keep the
        /// same encoding.
        /// </summary>
        private static System.Text.Encoding encoding = System.Text.Encoding.UTF8;

        /// <summary>
        /// Dalnoza Key For Xml 数据交换
        /// </summary>
        public static string  KeyXml="YOUR_XML_KEY";

        /// <summary>
        /// Dalnoza Key For 内容传输
        /// </summary>
        public static string KeyContent = "YOUR_CONTENT_KEY";

        /// <summary>
        /// Dalnoza Key For 数据库访问
        /// </summary>
        public static string KeyDB = "YOUR_DB_KEY";

        /// <summary>
        /// 使用DES（ECB，零填充）加密，结果为Base64
        /// </summary>
        /// <param name="strString">要加密的字符串</param>
        /// <param name="key">密钥（取其MD5值的一段）</param>
        /// <returns></returns>
        public static string Encrypt3DES(string strString, string key)
        {
            string re = "";
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                // The MD5 of the key comes back as 32 hex characters. Lowercased, characters 24 to
                // 31 (its last 8 hex digits) become 8 UTF-8 bytes, the 64-bit key size that DES
                // requires.
                des.Key = encoding.GetBytes(FormsAuthentication.HashPasswordForStoringInConfigFile(key, "md5").ToLower().Substring(24,8));
                des.Mode = CipherMode.ECB;
                // Zero padding fills the last block to a multiple of 8 bytes. For example, 5 bytes
                // of text give one 8-byte block, which is 12 characters of Base64.
                des.Padding = PaddingMode.Zeros;
                ICryptoTransform desEncrypt = des.CreateEncryptor();
                byte[] cipherText = encoding.GetBytes(strString);
                re = Convert.ToBase64String(desEncrypt.TransformFinalBlock(cipherText, 0, cipherText.Length));
            }
            catch {
                // A null input string or any cryptographic error lands here and returns an empty
                // string.
                re = "";
            }
            return re;
        }

        public static string Decrypt3DES(string strString, string key)
        {
            string re = "";
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Key = encoding.GetBytes(FormsAuthentication.HashPasswordForStoringInConfigFile(key, "md5").ToLower().Substring(24, 8));
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.Zeros;
                ICryptoTransform desDecrypt = des.CreateDecryptor();
                byte[] cipherText = Convert.FromBase64String(strString);
                // TrimEnd removes the zero padding added on encryption, so text that itself ended
                // in NUL characters comes back without them.
                re = encoding.GetString(desDecrypt.TransformFinalBlock(cipherText, 0, cipherText.Length)).TrimEnd('\0');
            }
            catch {
                re = "";
            }
            return re;
        }
    }
}
