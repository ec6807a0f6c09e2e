// Stand-in for the host platform's library QWPlatform.SystemLibrary: only the members this library calls.
using System;
using System.Data;
using System.Linq;

namespace QWPlatform.SystemLibrary
{
    /// <summary>
    /// 数据访问异常,消息中带有名称、SQL及参数
    /// </summary>
    public class DataAccessException : Exception
    {
        public DataAccessException(string message, string name, Exception inner)
            : this(message, name, inner, string.Empty, null)
        {
        }

        public DataAccessException(string message, string name, Exception inner, string sql, IDataParameter[] parameters)
            : base(message, inner)
        {
            Name = name;
            Sql = sql;
            Parameters = parameters ?? new IDataParameter[0];
        }

        /// <summary>
        /// 出错的表名、过程名或SQL
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// 执行的SQL
        /// </summary>
        public string Sql { get; }

        /// <summary>
        /// 执行的参数
        /// </summary>
        public IDataParameter[] Parameters { get; }

        public override string Message
        {
            get
            {
                string parameters = string.Join(", ", Parameters.Select(p => p.ParameterName + "=" + p.Value));
                return $"{base.Message}: {Name} SQL: {Sql} Parameters: {parameters} ({InnerException?.Message})";
            }
        }
    }
}
