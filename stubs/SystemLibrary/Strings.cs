// Stand-in for the host platform's library QWPlatform.SystemLibrary.Utils: only the members this library calls.
using System.Collections;
using System.Data;
using System.Text;

namespace QWPlatform.SystemLibrary.Utils
{
    /// <summary>
    /// 字符串工具
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// 字符串的MD5值
        /// </summary>
        public static string MD5(string text)
        {
            byte[] hash = System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            return System.Convert.ToHexString(hash);
        }

        /// <summary>
        /// 对象的MD5值,字典按 键=值 计算,参数取其值
        /// </summary>
        public static string ObjectToMD5(object obj)
        {
            StringBuilder text = new StringBuilder();
            if (obj is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    text.Append(entry.Key).Append('=').Append((entry.Value as IDataParameter)?.Value ?? entry.Value).Append(';');
                }
            }
            else
            {
                text.Append(obj);
            }
            return MD5(text.ToString());
        }
    }
}
