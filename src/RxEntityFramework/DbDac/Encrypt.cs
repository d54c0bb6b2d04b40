/*
 * Hashes text with SHA-512 over its UTF-8 bytes and returns the 64-byte digest as 128 lowercase
 * hex characters; the same input always gives the same string.
 */
using System.Security.Cryptography;
using System.Text;

namespace RxEntityFramework.DbDac
{
    /* 說明:
     * 1.僅提供加密功能
     * 2.若需要多層加密(二次加密)請自行外部實作
     */
    public class Encrypt
    {

        /// <summary>
        /// SHA512加密
        /// </summary>
        /// <param name="Data">明碼</param>
        /// <returns></returns>
        public static string EncryptSHA512(string Data)
        {
            var sha512 = new SHA512Managed();
            byte[] sha512Bytes = sha512.ComputeHash(Encoding.UTF8.GetBytes(Data));
            StringBuilder sb = new StringBuilder();
            // The x2 format pads each byte to two lowercase hex digits, e.g. 10 becomes 0a.
            foreach (byte b in sha512Bytes)
                sb.AppendFormat("{0:x2}", b);

            return sb.ToString();
        }

    }
}
