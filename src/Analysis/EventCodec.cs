using System.Security.Cryptography;
using System.Text;

namespace Analysis
{
    public static class EventCodec
    {
        /// <summary>A stable short id for a record's raw values: the first 12 hex digits of their SHA-1.</summary>
        public static string ComputeHash(string values)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(values ?? ""));
                StringBuilder text = new StringBuilder();
                for (int i = 0; i < 6; i++) text.Append(hash[i].ToString("x2"));
                return text.ToString();
            }
        }
    }
}
