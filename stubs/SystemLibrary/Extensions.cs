// Stand-in for the host platform's library QWPlatform.SystemLibrary: only the extension methods this
// library calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace QWPlatform.SystemLibrary
{
    /// <summary>
    /// SQL片段及数据读取扩展
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// 以分隔符连接,每项加前缀,如 ":a,:b"
        /// </summary>
        public static string ToSplitString(this IEnumerable<string> items, string separator, string prefix)
        {
            return string.Join(separator, items.Select(item => prefix + item));
        }

        /// <summary>
        /// 条件字符串,如 "ID = :ID AND NAME = :NAME"
        /// </summary>
        public static string ToWhereString(this IEnumerable<string> keys, string separator, string prefix)
        {
            return keys.ToWhereString(new List<string>(), separator, prefix);
        }

        /// <summary>
        /// 条件字符串,同时是更新列的条件参数名加 "_1",如 "NAME = :NAME_1"
        /// </summary>
        public static string ToWhereString(this IEnumerable<string> keys, List<string> setColumns, string separator, string prefix)
        {
            return string.Join(separator, keys.Select(key => key + " = " + prefix + key + (setColumns.Contains(key) ? "_1" : "")));
        }

        /// <summary>
        /// 更新字符串,如 "NAME = :NAME,AGE = :AGE"
        /// </summary>
        public static string ToUpdateSetString(this IEnumerable<string> columns, string separator, string prefix)
        {
            return string.Join(separator, columns.Select(column => column + " = " + prefix + column));
        }

        /// <summary>
        /// 按列名取值,空值为默认值
        /// </summary>
        public static T GetValueByName<T>(this DataRow row, string column)
        {
            object value = row[column];
            if (value == null || value == DBNull.Value)
            {
                return default(T);
            }
            return value is T ? (T)value : (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// 按列名取首行的值,无行为默认值
        /// </summary>
        public static T GetValueByName<T>(this DataTable table, string column)
        {
            return table.Rows.Count > 0 ? table.Rows[0].GetValueByName<T>(column) : default(T);
        }
    }
}
