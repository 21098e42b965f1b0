using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CommonLayer.Utility
{
    /// <summary>
    /// Deterministic ciphers of the passwords: the same text and key give the same code, never with '*'
    /// </summary>
    public class CL_Tools
    {
        /// <summary>
        /// A key made from the text: the hex SHA-256 of it
        /// </summary>
        public static string Encrypt1(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }//end of Encrypt1

        public static string Encrypt(string text, string key)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (Aes aes = MakeAes(key))
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
        }//end of Encrypt

        public static string Decrypt(string cipher, string key)
        {
            byte[] data = Convert.FromBase64String(cipher);
            using (Aes aes = MakeAes(key))
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
        }//end of Decrypt

        private static Aes MakeAes(string key)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            using (MD5 md5 = MD5.Create())
                aes.IV = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
            return aes;
        }//end of MakeAes
    }

    public class CL_FarsiDate
    {
        private DateTime date;

        public CL_FarsiDate(DateTime date)
        {
            this.date = date;
        }//end of CL_FarsiDate

        /// <summary>
        /// yyyy/MM/dd in the Persian calendar
        /// </summary>
        public override string ToString()
        {
            PersianCalendar pc = new PersianCalendar();
            return pc.GetYear(date).ToString("0000") + "/" + pc.GetMonth(date).ToString("00") + "/" + pc.GetDayOfMonth(date).ToString("00");
        }//end of ToString

        public string SystemTime()
        {
            return date.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }//end of SystemTime
    }

    public class CL_TFile
    {
        /// <summary>
        /// Appends a line to Log.txt beside the program
        /// </summary>
        public static void Log(string text, string code)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + code + " " + text + Environment.NewLine);
        }//end of Log
    }

    public class CL_TString
    {
        /// <summary>
        /// The value, or the fallback when it is null or empty
        /// </summary>
        public static string RetStr(object value, string fallback)
        {
            return (value == null || value == DBNull.Value || value.ToString() == string.Empty) ? fallback : value.ToString();
        }//end of RetStr
    }
}
