/*
 * Runs caller-written SQL against Oracle with named parameters, and can wrap that SQL in a ROWNUM
 * page query and count its total rows. Fluent calls set the SQL text, parameters, paging and an
 * optimizer hint. Each terminal method then gathers the parameter array, executes through
 * OracleHelper, wraps any failure in DataAccessException, and calls Dispose in a finally block.
 * Dispose clears the SQL, parameters, paging and the total flag, so every query needs its whole
 * chain set again. Select(out total) raises the flag that makes a paged query first run a count
 * with the same parameters.
 */
using Oracle.ManagedDataAccess.Client;
using QWPlatform.DataIntface;
using QWPlatform.DataIntface.Builders;
using QWPlatform.OraNoClientDataAccess.Provider;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.CustomException;
using System;
using System.Data;

namespace QWPlatform.OraNoClientDataAccess.Builders {
	/// <summary>
	/// SQL构建器 ，支持自由编写SQL
	/// </summary>
	[Serializable]
	public class SqlBuilder : BuilderBase, ISqlBuilder {
		/// <summary>
		/// The raw statement run by every terminal method, or wrapped by pageSql when paging is
		/// set; Dispose empties it.
		/// </summary>
		private string sqlText = "";

        /// <summary>
        /// Placeholders are the optimizer hint, the caller's SQL, the last row number and the
        /// number of rows to skip. For page 2 with size 10 the inner query stops at ROWNUM 20 and
        /// the outer filter keeps Rowno above 10, giving rows 11 to 20.
        /// </summary>
        private string pageSql = @"/*SQL自动生成分页*/ Select * From (Select {0} Rownum As Rowno, Tab.* From ({1}) Tab Where Rownum <= {2}) page1 Where page1.Rowno > {3}";

		/// <summary>
		/// Inserted verbatim right after the inner Select, so it must hold the whole hint text;
		/// empty means no hint. Only paged queries use it.
		/// </summary>
		private string _oracleOptimizer = "";

        /// <summary>
        /// 是否使用总记录数
        /// </summary>
        private bool UseTotalPageCount = false;

        /// <summary>
		/// DataBuilder构造函数
		/// </summary>
		public SqlBuilder()
        {

        }

        /// <summary>
        /// DataBuilder构造函数
        /// </summary>
        /// <param name="conStr"></param>
        public SqlBuilder(string conStr)
        {
            oracelProvider = new OracleProvider();
            oracelProvider.DBConnectionString = conStr;
        }
        /// <summary>
        /// 设定SQL语句
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public ISqlBuilder SqlText(string sql)
        {
            this.sqlText = sql;
            return this;
        }

		/// <summary>
		/// 设置参数附加参数 值不能为NULL
		/// </summary>
		/// <param name="paraName">参数名称</param>
		/// <param name="value">参数值</param>
		/// <returns></returns>
		public ISqlBuilder Parameters(string pName, object value)
        {
			// Any name without a colon gets one, so "id" and ":id" map to the same key.
			if (pName.Contains(":")==false)
			{
				pName = ":" + pName;
			}
			// A repeated name is ignored here and the first value stays, while the IDataParameter
			// overloads throw instead.
			if (this.parameters.ContainsKey(pName) == false)
			{
				OracleParameter p = new OracleParameter(pName, value);
				// Only a DateTime value is given an explicit type, Oracle DATE; a null value skips
				// this check and leaves the type to the provider.
				if (value?.GetType().Name == "DateTime")
				{
					p.OracleDbType = OracleDbType.Date;
				}
				this.parameters.Add(pName, p);
			}
            return this;
        }

        /// <summary>
        /// 设置SQL语句参数
        /// </summary>
        /// <param name="par">System.Data.IDataParameter.</param>
        /// <returns></returns>
        public ISqlBuilder Parameters(IDataParameter para)
        {
            if (para != null)
            {
				// The name is used as given, without adding a colon, so "id" from here and ":id"
				// from the string overload can both be stored.
				if (this.parameters.ContainsKey(para.ParameterName) == false)
				{
                    OracleParameter p = new OracleParameter()
                    {
                        ParameterName = para.ParameterName,
                        Value = para.Value,
                        OracleDbType = ConvertToOracleDBType(para.DbType, para.Value)
                    };
                    this.parameters.Add(para.ParameterName, p);
                }
                else
                {
                    // Here a duplicate name throws instead of being ignored.
                    throw new ArgumentException("参数名称重复:" + para.ParameterName);
                }
            }
            return this;
        }

        /// <summary>
        /// 设置SQL语句参数
        /// </summary>
        /// <param name="para">System.Data.IDataParameter.</param>
        /// <returns></returns>
        public ISqlBuilder Parameters(IDataParameter[] paras)
        {
            if (paras != null)
            {
                foreach (var item in paras)
                {
                    // A duplicate throws part way through, and the items before it stay added.
                    if (this.parameters.ContainsKey(item.ParameterName) == false)
                    {
                        this.parameters.Add(item.ParameterName, new OracleParameter()
                        {
                            ParameterName = item.ParameterName,
                            Value = item.Value,
                            OracleDbType = ConvertToOracleDBType(item.DbType, item.Value)
                        });
                    }
                    else
                    {
                        throw new ArgumentException("参数名称重复:" + item.ParameterName);
                    }
                }
            }
            return this;
        }

		/// <summary>
		/// oracel优化查询器
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public ISqlBuilder OracleOptimizer(string text) {
			// Dispose does not clear the hint, so it carries over to later paged queries on this
			// builder.
			_oracleOptimizer = text;
			return this;
		}

        /// <summary>
        /// 分页参数设置【当使用SQLBuilder方式构造语句时,必须进行分页设置,否者返回记录数为0】
        /// </summary>
        /// <param name="startPage"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public ISqlBuilder Paging(int startPage, int pageSize)
        {
            // Paging only applies when both values are above 0; otherwise the SQL runs unchanged.
            this.startPage = startPage;
            this.pageSize = pageSize;
            return this;
        }

        /// <summary>
        /// 执行查询 返回数据表
        /// </summary>
        /// <returns></returns>
        public DataTable Select()
        {
            return Select(false, 0);
        }

        /// <summary>
        /// 执行查询 返回数据表
        /// </summary>
        /// <returns></returns>
        public DataTable Select(out int total)
        {
            // Select resets this flag through Dispose, so the count only runs for this one call.
            UseTotalPageCount = true;
            // Computed before Select because Dispose clears startPage and pageSize during that
            // call.
            bool usePaging = this.startPage > 0 && this.pageSize > 0;
            var dt = Select(false, 0);
            // Without paging the total is the number of rows returned.
            total = usePaging ? _page_total : (dt?.Rows.Count ?? 0);
            return dt;
        }

        /// <summary>
        /// 执行查询【带缓存】
        /// </summary>
        /// <param name="useCache">是否使用缓存</param>
        /// <param name="hourTime">时间：小时</param>
        /// <returns></returns>
        public DataTable Select(bool useCache, int hourTime)
        {
            int startIndex = 0;
            int endIndex = 0;
            bool usePaging = false;
            if (this.startPage > 0 && this.pageSize > 0)
            {
                // Page 3 with size 20 gives endIndex 60 and startIndex 40, so rows 41 to 60 are
                // returned.
                endIndex = startPage * pageSize;
                startIndex = (startPage - 1) * pageSize;
                usePaging = true;
            }
            // The array is built before Dispose clears the dictionary in the finally block.
            OracleParameter[] qParameters = GetSelectParameters();
            string exeSql = string.Empty;
            string totalsql = string.Empty;
            if (usePaging)
            {
                exeSql = string.Format(pageSql, _oracleOptimizer, sqlText, endIndex, startIndex);
                // The count is built from the caller's SQL without the page wrapper or the hint,
                // so it covers every matching row.
                totalsql = string.Format(PAGESQLTOTAL, sqlText);
            }
            else
            {
                exeSql = sqlText;
            }
            try
            {
                // The count runs only on a paged query started through Select(out total).
                if (!string.IsNullOrEmpty(totalsql) && UseTotalPageCount)
                {
                    // The count and the page query share one parameter array, so both bind the
                    // same values.
                    _page_total = SelectScalr(totalsql, qParameters);
                }
                return QueryTable(exeSql, qParameters);
            }
            catch (Exception e)
            {
                // The exception carries the paged SQL, not the caller's original text.
                throw new DataAccessException("执行查询数据异常", exeSql, e);
            }
            finally
            {
                // Runs on success and failure alike, so a failed query also leaves the builder
                // empty.
                Dispose();
            }
        }

        /// <summary>
        /// 执行返回数据库读取【不分页 使用输入的SQL语句】
        /// </summary>
        /// <returns></returns>
        public T Select<T>()
        {
            // Paging and the optimizer hint are not used here; the SQL runs as written and only
            // its first value is read.
            var qParameters = GetSelectParameters();
            try
            {
                object val = OracleHelper.ExecuteScalar(oracelProvider.DBConnectionString, CommandType.Text, sqlText, qParameters);
                if (val != null && val != DBNull.Value)
                {
                    Type inType = val.GetType();
                    Type outType = typeof(T);
                    // For example, a NUMBER value typically arrives as decimal 42 and becomes int
                    // 42 through Convert.ChangeType; a failed conversion is caught below and
                    // rethrown as DataAccessException.
                    if (!inType.Equals(outType))
                    {
                        return (T)Convert.ChangeType(val, outType);
                    }
                    return (T)val;
                }
                // Both a null result and DBNull give default(T).
                return default(T);
            }
            catch (Exception e)
            {
                throw new DataAccessException("执行查询数据异常", sqlText, e);
            }
            finally
            {
                Dispose();
            }
        }

        /// <summary>
        /// 执行数据更新
        /// </summary>
        /// <returns>影响行数</returns>
        public int Execute()
        {
            return Execute(null);
        }

        /// <summary>
        /// 执行数据更新
        /// </summary>
        /// <returns>影响行数</returns>
        public int Execute(ITransaction trans)
        {
            // Collected before the try so the catch block can attach the same array to the
            // exception.
            var qParameters = GetSelectParameters();
            try
            {
                int count = 0;
                if (trans == null)
                {
                    // Without a transaction the connection-string overload is used.
                    count = OracleHelper.ExecuteNonQuery(oracelProvider.DBConnectionString, CommandType.Text, sqlText, qParameters);
                }
                else
                {
                    oraclelTrans = trans.TransObject as OracleTransaction;
                    if (oraclelTrans == null)
                    {
                        // A transaction object of another provider type ends here, and the catch
                        // block below wraps this exception as well.
                        throw new Exception("oracle事务为空错误");
                    }
                    // With a transaction the statement runs on that transaction instead of the
                    // connection string.
                    count = OracleHelper.ExecuteNonQuery(oraclelTrans, CommandType.Text, sqlText, qParameters);
                }
                return count;
            }
            catch (Exception e)
            {
                throw new DataAccessException("执行查询数据异常", sqlText, e, string.Empty, qParameters);
            }
            finally
            {
                Dispose();
            }
        }

        /// <summary>
        /// 判断数据是否存在
        /// </summary>
        /// <returns>数据是否存在</returns>
        public bool Exists()
        {
            var qParameters = GetSelectParameters();
            try
            {
                // Only the first row is read. The reader is closed on every path, a failed Read
                // included.
                using OracleDataReader ord = OracleHelper.ExecuteReader(oracelProvider.DBConnectionString, CommandType.Text, sqlText, qParameters);
                // A null reader counts as no rows.
                if (ord != null && ord.Read())
                {
                    ord.Close();
                    return true;
                }
                ord?.Close();
                return false;
            }
            catch (Exception e)
            {
                throw new DataAccessException("执行查询数据异常", sqlText, e);
            }
            finally
            {
                Dispose();
            }
        }

        /// <summary>
        /// 返回数据库结果读取器
        /// </summary>
        /// <returns>数据读取器</returns>
        public IDataReader DataReader()
        {
            // Page bounds follow the same rule as Select, so both return the same rows for one
            // page.
            int startIndex = 0;
            int endIndex = 0;
            bool usePaging = false;
            if (this.startPage > 0 && this.pageSize > 0)
            {
                endIndex = startPage * pageSize;
                startIndex = (startPage - 1) * pageSize;
                usePaging = true;
            }
            OracleParameter[] qParameters = GetSelectParameters();
            string exeSql = string.Empty;
            string totalsql = string.Empty;
            if (usePaging)
            {
                exeSql = string.Format(pageSql, _oracleOptimizer, sqlText, endIndex, startIndex);
                totalsql = string.Format(PAGESQLTOTAL, sqlText);
            }
            else
            {
                exeSql = sqlText;
            }
            try
            {
                if (!string.IsNullOrEmpty(totalsql) && UseTotalPageCount)
                {
                    _page_total = SelectScalr(totalsql, qParameters);
                }
                // The returned reader is not touched by Dispose, which only clears builder state;
                // the caller keeps the reader and must close it.
                return OracleHelper.ExecuteReader(oracelProvider.DBConnectionString, CommandType.Text, exeSql, qParameters);
            }
            catch (Exception e)
            {
                throw new DataAccessException("执行查询数据异常", exeSql, e);
            }
            finally
            {
                Dispose();
            }
        }
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // The optimizer hint and the provider keep their values.
            this.sqlText = string.Empty;
            parameters.Clear();
            startPage = 0;
            pageSize = 0;
            UseTotalPageCount = false;
        }

        /// <summary>
        /// 自定义分页字段名称
        /// </summary>
        /// <returns></returns>
        public ISqlBuilder PagingColumnName(string colName)
        {
            throw new NotImplementedException("Sqlserver专属分页字段");
        }

        #region 私有方法
        /// <summary>
        /// 数据库查询
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private DataTable QueryTable(string sql, OracleParameter[] parameters)
        {
            // No try or Dispose here, because Select, the only caller, handles both.
            DataSet qds = OracleHelper.ExecuteDataset(oracelProvider.DBConnectionString, CommandType.Text, sql, parameters);
            if (qds != null && qds.Tables.Count > 0)
            {
                return qds.Tables[0];
            }
            // Null is returned when the dataset is null or holds no table.
            return null;
        }
        #endregion
    }
}
