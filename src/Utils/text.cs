using System;
using System.Security.Cryptography;
using System.Text;

namespace Utils
{
    public static class text
    {
        /// <summary>
        /// Base64 of the SHA-256 of the password's UTF-8 bytes, as stored in "SHA256" columns.
        /// </summary>
        public static string EncodeUserPasswordBase64(string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
            }
        }
    }
}
