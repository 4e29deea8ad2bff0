using System;
using System.Text;

namespace App.Certificates
{
    internal static class Base64Helper
    {
        /// <summary>
        /// The '+' and '/' are swapped for '-' and '_', but '=' padding is kept.
        /// </summary>
        internal static string EncodeUrlSafeBase64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).Replace('+', '-').Replace('/', '_');
        }

        internal static byte[] DecodeBase64(string base64)
        {
            string standard = base64.Replace('-', '+').Replace('_', '/');
            // Padding is restored to a multiple of four. For example, length 6 gets "==" because
            // (4 - 6 % 4) % 4 is 2, and a length of 8 gets none.
            return Convert.FromBase64String(standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '='));
        }

        internal static string DecodeBase64ToText(string base64)
        {
            return Encoding.UTF8.GetString(DecodeBase64(base64));
        }
    }
}
