using System.Linq;
using System.Text;

namespace Alnotor.Security
{
    /// <summary>
    /// MD5-хэш строки в виде 32 шестнадцатеричных цифр.
    /// </summary>
    public static class MD5
    {
        /// <summary>Строка - MD5-хэш: ровно 32 шестнадцатеричные цифры.</summary>
        public static bool IsMD5String(string text)
        {
            return text != null && text.Length == 32 && text.All(System.Uri.IsHexDigit);
        }

        /// <summary>MD5 строки в UTF-8, строчными шестнадцатеричными цифрами; для null - null.</summary>
        public static string ComputeMD5HashFromString(string text)
        {
            if (text == null)
                return null;
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }
    }
}
