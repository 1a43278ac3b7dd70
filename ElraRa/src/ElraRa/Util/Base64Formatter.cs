using System;
using System.Text;

namespace ElraRa.Util
{
    public static class Base64Formatter
    {
        /// <summary>
        /// Decodifica texto base64url (sin relleno, con '-' y '_') al texto de la codificación indicada.
        /// </summary>
        public static string Base64UrlDecodeToString(string base64Url, string encoding)
        {
            string base64 = base64Url.Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            return Encoding.GetEncoding(encoding).GetString(Convert.FromBase64String(base64));
        }
    }
}
