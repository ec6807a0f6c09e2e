/*
 * Provides the shared state and helpers for Oracle SQL builders: subclasses fill the table,
 * column, condition and parameter fields, format the SQL templates, and then take parameter arrays
 * from GetCUDParameters or GetSelectParameters. Column and condition values pass through unchanged
 * or as DBNull, while ConvertToOracleDBType and ConvertToProgramType map types between .NET and
 * the Oracle provider. GetSQLMD5 combines the SQL text with a hash of the select parameters, so
 * the same SQL with different bound values gives different keys. SelectScalr always calls Dispose
 * in its finally block, which closes the transaction connection if one is open, and TransCommit
 * commits and then closes that connection.
 */
using Oracle.ManagedDataAccess.Client;
using QWPlatform.OraNoClientDataAccess.Provider;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Oracle.ManagedDataAccess.Types;

namespace QWPlatform.OraNoClientDataAccess
{
    /// <summary>
    /// 构造函数基类
    /// </summary>
    [Serializable]
    public abstract class BuilderBase:IDisposable
    {
        //插入SQL
        protected const string INSERT_TEXT = "/*自动生成插入数据表SQL*/ INSERT INTO {0}({1}) VALUES({2})";
        //更新SQL
        protected const string UPDATE_TEXT = "/*自动生成更新表SQL*/ UPDATE {0} SET {1} WHERE {2}";
        //删除SQL
        protected const string DELETE_TEXT = "/*自动生成删除SQL*/ DELETE FROM {0} WHERE {1}";
        //查询SQL
        protected const string SELECT_TEXT = "/*自动生成查询SQL*/ SELECT {0} FROM {1} ";
        //分页查询
        protected const string SELECT_TEXT_PAGE = "/*自动生成分页查询SQL*/ SELECT * FROM ({0}) table_alias WHERE table_alias.rowno >{1}";
        //SQL分页统计总行数
        protected const string PAGESQLTOTAL = "/*SQL分页统计总行数*/ Select count(1) as 总行 From({0})";
        //oracle事物
        protected OracleTransaction oraclelTrans;
        //数据提供对象
        protected OracleProvider oracelProvider;

        //操作表名
        protected string tableName = string.Empty;
        //联合查询表名
        protected List<string> tables = new List<string>();
        //模块名
        protected string moduleName = string.Empty;
        //查询列名
        protected List<string> queryColumns = new List<string>();
        //分组列名
        protected List<string> groupByColumns = new List<string>();
        //排序列名
        protected List<string> orderByColumns = new List<string>();

        //分页起始index
        protected int startPage = 0;
        //分页个数
        protected int pageSize = 0;
        //Insert,Update字段
        protected Dictionary<string, object> columns = new Dictionary<string, object>();
        //Where或Update条件
        protected Dictionary<string, object> where = new Dictionary<string, object>();
        //Select listor条件
        protected List<string> queryOrWhere = new List<string>();
        //Select listand条件
        protected List<string> queryAndWhere = new List<string>();
        //where条件占位符
        protected Dictionary<string, OracleParameter> parameters = new Dictionary<string, OracleParameter>();

        protected int _page_total = 0;
        #region 构造函数基类
        protected BuilderBase()
        {
        }
        #endregion

        #region 获取SQL参数
        /// <summary>
        /// 获取CUD参数
        /// </summary>
        /// <returns>参数列表</returns>
        protected OracleParameter[] GetCUDParameters()
        {
            List<OracleParameter> myParamters = new List<OracleParameter>();
            // Column parameters are named by their bare key and keep their value as given, so a
            // null column value is not turned into DBNull the way condition values are below.
            columns.Keys.ToList().ForEach(key =>
            {
                object val = columns[key];
                OracleParameter parameter = new OracleParameter(key, val);
                myParamters.Add(parameter);
            });
            where.Keys.ToList().ForEach(key =>
            {
                object val = where[key];
                if (val == null)
                {
                    val = DBNull.Value;
                }

                //where条件参数重命名
                if (columns.ContainsKey(key) == true)
                {
                    OracleParameter parameter = new OracleParameter(":" + key + "_1", val);
                    myParamters.Add(parameter);
                }
                else
                {
                    OracleParameter parameter = new OracleParameter(":" + key, val);
                    myParamters.Add(parameter);
                }
            });
            // The array holds all column parameters first, then all condition parameters. If the
            // command binds by position, the placeholder order in the SQL must match this order.
            return myParamters.ToArray();
        }

        /// <summary>
        /// 获取Select参数
        /// </summary>
        /// <returns>参数列表</returns>
        protected OracleParameter[] GetSelectParameters()
        {
            // Select parameters come back in the dictionary's enumeration order, and nothing here
            // converts or renames them.
            return this.parameters.Values.ToArray();
        }

        /// <summary>
        /// 获取组装参数的MD5值
        /// </summary>
        /// <returns></returns>
        private string GetSelectParametersMD5()
        {
            // With no parameters the hash part is empty, so GetSQLMD5 then hashes only the SQL
            // followed by a single space.
            if (this.parameters != null && this.parameters.Count > 0)
            {
                return Strings.ObjectToMD5(this.parameters);
            }
            return string.Empty;
        }

        /// <summary>
        /// 获取sql字符串+参数的MD5值
        /// </summary>
        /// <param name="sql">sql字符串</param>
        /// <returns></returns>
        protected string GetSQLMD5(string sql)
        {
            string parameterMD5 = this.GetSelectParametersMD5();
            // For example, "SELECT 1 FROM dual" with no parameters is hashed as "SELECT 1 FROM
            // dual ", while the same text with bound values appends their object hash after the
            // space.
            return Strings.MD5(sql+" "+ parameterMD5);
        }

        /// <summary>
        /// 类型转换
        /// </summary>
        /// <param name="dbType">类型对象</param>
        /// <param name="value">=值对象</param>
        /// <returns>系统转换类型</returns>
        protected OracleDbType ConvertToOracleDBType(DbType dbType, object value)
        {
            // A DateTime value always maps to Date whatever dbType says, and a boxed nullable
            // DateTime also reports the type name DateTime.
            if (value?.GetType().Name == "DateTime")
            {
                return OracleDbType.Date;
            }

            // Varchar2 is the fallback for every DbType not listed, including String and the
            // fixed-length string types. Boolean maps to Byte, and each unsigned integer maps to
            // the signed type of the same width, for example UInt32 to Int32.
            OracleDbType type = OracleDbType.Varchar2;
            switch (dbType)
            {
                case DbType.AnsiString:
                case DbType.AnsiStringFixedLength:
                case DbType.StringFixedLength:
                    break;

                case DbType.Binary:
                    type = OracleDbType.Blob;
                    break;

                case DbType.Byte:
                case DbType.Boolean:
                case DbType.SByte:
                    type = OracleDbType.Byte;
                    break;

                case DbType.Currency:
                case DbType.VarNumeric:
                    type = OracleDbType.Decimal;
                    break;

                case DbType.Date:
                case DbType.DateTime:
                case DbType.Time:
                case DbType.DateTime2:
                    type = OracleDbType.Date;
                    break;

                case DbType.DateTimeOffset:
                    type = OracleDbType.TimeStamp;
                    break;

                case DbType.Decimal:
                    type = OracleDbType.Decimal;
                    break;

                case DbType.Double:
                    type = OracleDbType.Double;
                    break;

                case DbType.Guid:
                    type = OracleDbType.Varchar2;
                    break;

                case DbType.Int16:
                case DbType.UInt16:
                    type = OracleDbType.Int16;
                    break;

                case DbType.Int32:
                case DbType.UInt32:
                    type = OracleDbType.Int32;
                    break;

                case DbType.Int64:
                case DbType.UInt64:
                    type = OracleDbType.Int64;
                    break;

                case DbType.Object:
                    type = OracleDbType.Clob;
                    break;

                case DbType.Single:
                    type = OracleDbType.Single;
                    break;

                case DbType.Xml:
                    type = OracleDbType.XmlType;
                    break;
            }
            return type;
        }

        /// <summary>
        /// 转换为程序类型
        /// </summary>
        /// <param name="v">oracle对象</param>
        /// <returns>.net对象</returns>
        protected object ConvertToProgramType(dynamic v)
        {
            // The argument must expose IsNull, as the Oracle provider types do; otherwise the
            // dynamic call throws at run time. A database null becomes a .NET null.
            if (v.IsNull)
            {
                return null;
            }
            else if (v.GetType().FullName == typeof(OracleDate).FullName)
            {
                // Conversion goes through the text form under the current culture. If parsing
                // fails, the result stays DateTime.MinValue.
                DateTime p = DateTime.MinValue;
                DateTime.TryParse(v.ToString(), out p);
                return p;
            }
            else if (v.GetType().FullName == typeof(OracleDecimal).FullName)
            {
                // An OracleDecimal that does not parse from its text becomes 0.
                decimal p = 0;
                decimal.TryParse(v.ToString(), out p);
                return p;
            }
            else if (v.GetType().FullName == typeof(OracleBinary).FullName)
            {
                // An OracleBinary is unwrapped to its raw value.
                return v.Value;
            }
            else if (v.GetType().FullName == typeof(OracleString).FullName)
            {
                return v.ToString();
            }
            else if (v.GetType().FullName == typeof(OracleRefCursor).FullName)
            {
                // A ref cursor yields null instead of its reader.
                return null;
            }
            else
            {
                // Any other type is returned unchanged.
                return v;
            }
        }
        #endregion

        #region 事物处理
        /// <summary>
        /// 事物提交
        /// </summary>
        protected void TransCommit()
        {
            // Without a transaction this does nothing. After the commit, the transaction's
            // connection is closed.
            if (this.oraclelTrans != null)
            {
                this.oraclelTrans.Commit();
                this.oraclelTrans.Connection.Close();
            }
        }
        #endregion
        #region 执行
        /// <summary>
        /// 执行查询
        /// </summary>
        /// <returns>首行首列查询结果</returns>
        protected Int32 SelectScalr(string sql, OracleParameter[] parameters)
        {
            try
            {
                // The query runs on a connection opened from the provider's connection string, not
                // on the transaction's connection.
                var val = OracleHelper.ExecuteScalar(this.oracelProvider.DBConnectionString, CommandType.Text,
                                                        sql, parameters);

                // A null or DBNull result returns 0. A numeric result is converted to Int32, so a
                // count(1) total becomes the row count. A value outside the Int32 range throws
                // inside the try and is wrapped as DataAccessException.
                if (val != null && val != DBNull.Value)
                {
                    return Convert.ToInt32(val);
                }

                return 0;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown with the SQL text attached, keeping the original
                // exception as the inner one.
                throw new DataAccessException("执行查询数据异常", sql, ex);
            }
            finally
            {
                // Dispose runs whether the query succeeds or fails, so any open transaction
                // connection on this builder is closed after every scalar query.
                this.Dispose();
            }
        }
        #endregion

        #region 资源释放
        /// <summary>
        /// 资源释放
        /// </summary>

        public void Dispose()
        {
            // Only the transaction's connection is released, and only while it is open. The
            // transaction object itself is neither rolled back nor disposed here, and builders
            // without a transaction are left untouched.
            if (this.oraclelTrans != null)
            {
                if (this.oraclelTrans.Connection.State == ConnectionState.Open)
                {
                    this.oraclelTrans.Connection.Close();
                    this.oraclelTrans.Connection.Dispose();
                }
            }
        }
        #endregion
    }
}
