/*
 * Opens an Oracle connection only when its state is not Open, so callers may pass a connection
 * that is already open, such as one held by a transaction.
 */
using Oracle.ManagedDataAccess.Client;
using System.Data;

namespace QWPlatform.OraNoClientDataAccess.Provider
{
    /// <summary>
    /// 数据库连接提供
    /// </summary>
    public static class DBConnectionProvider
    {
        /// <summary>
        /// 打开连接,已打开的连接不再打开
        /// </summary>
        /// <param name="connection">连接对象</param>
        public static void Open(OracleConnection connection)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
        }
    }
}
