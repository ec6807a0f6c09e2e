// Stand-in for the host platform's library QWPlatform.SystemLibrary.CustomException: only the members
// this library calls.
using System;

namespace QWPlatform.SystemLibrary.CustomException
{
    /// <summary>
    /// 数据列异常
    /// </summary>
    public class DataColumnException : Exception
    {
        public DataColumnException(string message, string source, Exception inner) : base(message, inner)
        {
            Source = source;
        }
    }

    /// <summary>
    /// 参数异常
    /// </summary>
    public class ArgsException : ArgumentException
    {
        public ArgsException(string message, string argName) : base(message, argName)
        {
        }
    }

    /// <summary>
    /// 数据转换异常
    /// </summary>
    public class DataConvertException : Exception
    {
        public DataConvertException(string message, string paramName, Exception inner) : base(message + ":" + paramName, inner)
        {
        }
    }
}
