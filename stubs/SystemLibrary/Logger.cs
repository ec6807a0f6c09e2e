// Stand-in for the host platform's library QWPlatform.SystemLibrary.LogManager: writes to standard error.
using System;

namespace QWPlatform.SystemLibrary.LogManager
{
    /// <summary>
    /// 日志
    /// </summary>
    public class Logger
    {
        public static Logger Instance { get; } = new Logger();

        public void Info(string message)
        {
            Write("INFO", message, null);
        }

        public void Warn(string message)
        {
            Write("WARN", message, null);
        }

        public void Warn(string message, Exception ex)
        {
            Write("WARN", message, ex);
        }

        public void Error(string message)
        {
            Write("ERROR", message, null);
        }

        public void Error(string message, Exception ex)
        {
            Write("ERROR", message, ex);
        }

        private void Write(string level, string message, Exception ex)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{(ex == null ? "" : " " + ex.Message)}");
        }
    }
}
