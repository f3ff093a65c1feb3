/*
 * Converts strings to and from UTF-8 bytes, restores sentence capitalisation, and produces an
 * uppercase hex MD5 digest.
 */
using System.Security.Cryptography;
using System.Text;
namespace ELTENOR.Superlite.Extensions
{
    public static class StringExtensions
    {
        public static byte[] GetBytes(this string s) => Encoding.UTF8.GetBytes(s);
        public static string GetString(this byte[] b) => Encoding.UTF8.GetString(b);

        public static string ToSentenceCase(this string input)
        {
            // The input is lowercased first, then the first letter and the first character after a
            // period and whitespace are uppercased, so "HELLO. world" becomes "Hello. World".
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"(^[a-z])|\.\s+(.)", System.Text.RegularExpressions.RegexOptions.ExplicitCapture);
            return regex.Replace(input.ToLower(), s => s.Value.ToUpper());
        }

        public static string MD5Hash(this string input)
        {
            // Use input string to calculate MD5 hash
            MD5 md5 = MD5.Create();
            // The hash reads ASCII bytes, not UTF-8, so non-ASCII characters hash as '?'.
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

    }
}
