/*
 * Holds the Oracle connection string for the builders and names the namespaces that hold this
 * assembly's builder and transaction classes.
 */
using System;
using QWPlatform.DataIntface.Database;
using QWPlatform.SystemLibrary.LogManager;

namespace QWPlatform.OraNoClientDataAccess.Provider
{
    /// <summary>
    /// 多数据库类型支持,就需要一个提供器,不同的DAL不同的Provider
    /// </summary>
    [Serializable]
    public class OracleProvider : IDataProvider
    {
        private string _connstr = string.Empty;
        #region IDataProvider 成员
        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        public string DBConnectionString
        {
            // Reading an unset or empty string logs and throws instead of returning it.
            get
            {
                if (!string.IsNullOrEmpty(_connstr))
                {
                    return _connstr;

                }
                else
                {
                    Logger.Instance.Error("数据库连接字符串为空,请在根目录Database文件配置source.config文件");
                    throw new Exception("数据库连接字符串为空,请在根目录Database文件配置source.config文件");
                }
            }
            set
            {
                // Null or empty values are rejected, leaving the previous string in place.
                if (!string.IsNullOrEmpty(value))
                {
                    _connstr = value;
                }
                else
                {
                    Logger.Instance.Error("数据库连接字符串为空,请在根目录Database文件配置source.config文件");
                    throw new Exception("数据库连接字符串为空,请在根目录Database文件配置source.config文件");
                }
            }
        }

        /// <summary>
        /// 实现数据库连接同时提取连接对象
        /// </summary>
        /// <param name="connStr"></param>
        public void DatabaseConnection(string connStr)
        {
            // Unlike the setter, this accepts null or empty, and the getter then throws on the
            // next read.
            _connstr = connStr;
        }

        /// <summary>
        /// ----- CreateBuilder 类需要通过 前台配置文件的程序集来获取
        /// </summary>
        /// <returns></returns>
        public string GetDALAssemblyNameSpace()
        {
            // Matches the namespace declared for DeleteBuilder and InsertBuilder, as the next
            // method's value matches that of Transaction.
            return "QWPlatform.OraNoClientDataAccess.Builders";
        }

        public string GetDALAssemblyNameTransSpace()
        {
            return "QWPlatform.OraNoClientDataAccess.Database";
        }

        #endregion
    }
}
