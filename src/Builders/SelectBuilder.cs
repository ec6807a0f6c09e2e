using Oracle.ManagedDataAccess.Client;
using QWPlatform.DataIntface;
using QWPlatform.DataIntface.Builders;
using QWPlatform.OraNoClientDataAccess.Provider;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.CustomException;
using QWPlatform.SystemLibrary.LogManager;
using System;
using System.Data;
using System.Linq;

namespace QWPlatform.OraNoClientDataAccess.Builders {
	/// <summary>
	/// 查询生成器
	/// </summary>
	[Serializable]
	public class SelectBuilder : BuilderBase, ISelectBuilder {

        /// <summary>
        /// 是否使用总记录数
        /// </summary>
        private bool UseTotalPageCount = false;

        /// <summary>
		/// DataBuilder构造函数
		/// </summary>
		public SelectBuilder()
        {

        }

        /// <summary>
        /// DataBuilder构造函数
        /// </summary>
        /// <param name="conStr"></param>
        public SelectBuilder(object conStr)
        {
            // The connection string arrives as an object and is turned into text with ToString, so
            // null throws.
            oracelProvider = new OracleProvider();
            oracelProvider.DBConnectionString = conStr.ToString();
        }
        /// <summary>
        /// 设置表名称
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public ISelectBuilder From(string table) {
			// A repeated table name is skipped silently. Several tables are joined with commas in
			// the FROM list.
			if (tables.Contains(table) == false) tables.Add(table);
			return this;
		}

		/// <summary>
		/// 查询列名称
		/// </summary>
		/// <param name="columnName"></param>
		/// <returns></returns>
		public ISelectBuilder Columns(string columnName) {
			// Unlike From, a repeated column throws.
			if(!queryColumns.Contains(columnName))
			{
				queryColumns.Add(columnName);
			}
			else
			{
				throw new DataColumnException("数据列重复异常:"+ columnName, "SelectBuilder",  new Exception("数据列重复异常：" + columnName));
			}
			return this;
		}

		/// <summary>
		/// 多查询列
		/// </summary>
		/// <param name="columnNames"></param>
		/// <returns></returns>
		public ISelectBuilder Columns(params string[] columnNames) {
			// Every name is checked before any is added, so a duplicate leaves the list unchanged.
			// Repeats within the array itself are not checked against each other.
			columnNames.ToList().ForEach(item => { if (queryColumns.Contains(item) == true)
					throw new DataColumnException("数据列重复异常:" + item, "SelectBuilder", new Exception("数据列重复异常：" + item)); });
			queryColumns.AddRange(columnNames);
			return this;
		}

		/// <summary>
		/// 设置AND 查询条件
		/// </summary>
		/// <param name="column"></param>
		/// <returns></returns>
		public ISelectBuilder Where(string column) {
			// An identical condition text is ignored rather than added twice.
			if(!queryAndWhere.Contains(column))
				queryAndWhere.Add(column);
			return this;
		}

        /// <summary>
        /// 设置AND 查询条件
        /// </summary>
        /// <param name="Column"></param>
        /// <param name="val"></param>
        public ISelectBuilder Where(string column, object val) {
			// The parameter name is the column with its dots removed, e.g. "t.id" becomes
			// "t.id=:tid". Using the same column twice throws in Parameters.
			string pName = column.Replace(".", "");
			Where(string.Format("{0}=:{1}", column, pName));
			Parameters(pName, val);
			return this;
		}

        /// <summary>
        /// 设置OR 查询条件
        /// </summary>
        /// <param name="Column"></param>
        /// <param name="val"></param>
        public ISelectBuilder OrWhere(string column, object val) {
			string pName = column.Replace(".", "");
			OrWhere(string.Format("{0}=:{1}", column, pName));
			Parameters(pName, val);
			return this;
		}

		/// <summary>
		/// OR 
		/// </summary>
		/// <param name="column"></param>
		/// <returns></returns>
		public ISelectBuilder OrWhere(string column) {
			// A repeated OR condition throws, unlike a repeated AND condition.
			if (!queryOrWhere.Contains(column))
				queryOrWhere.Add(column);
			else
				throw new DataColumnException("数据列重复异常:" + column, "SelectBuilder", new Exception("数据列重复异常：" + column));
			return this;
		}

		/// <summary>
		/// 设置查询条件的参数
		/// </summary>
		/// <param name="pName"></param>
		/// <param name="val"></param>
		/// <returns></returns>
		public ISelectBuilder Parameters(string pName, object val) {
			// The check uses the name as passed, but the key is stored with a ':' prefix.
			if (!parameters.ContainsKey(pName))
			{
				if (!pName.Contains(":"))
				{
					pName = ":" + pName;
				}
				OracleParameter para = new OracleParameter(pName, val);
				// DateTime values are bound as Oracle DATE. All other types keep the type inferred
				// by the provider.
				if(val?.GetType().Name == "DateTime")
				{
					para.OracleDbType = OracleDbType.Date;
				}
				parameters.Add(pName,para);
			}
			else
			{
				throw new ArgumentException("查询参数重复异常：" + pName);
			}
			return this;
		}

		/// <summary>
		/// 设置分组列
		/// </summary>
		/// <param name="column"></param>
		/// <returns></returns>
		public ISelectBuilder GroupBy(string column) {
			if (!groupByColumns.Contains(column)) {
				groupByColumns.Add(column);
			} else {
				throw new ArgumentException("分组列名重复异常：" + column);
			}
			return this;
		}

		/// <summary>
		/// 设置排序列
		/// </summary>
		/// <param name="column"></param>
		/// <returns></returns>
		public ISelectBuilder OrderBy(string column) {
			// Repeated ORDER BY columns are allowed.
			orderByColumns.Add(column);
			return this;
		}

		/// <summary>
		/// 设置分页
		/// </summary>
		/// <param name="startPage"></param>
		/// <param name="pageSize"></param>
		/// <returns></returns>
		public ISelectBuilder Paging(int startPage, int pageSize) {
			// Paging applies only when both values are greater than 0. Otherwise the full result
			// is returned.
			this.startPage = startPage;
			this.pageSize = pageSize;
			return this;
		}

		/// <summary>
		/// 执行查询 返回数据表
		/// </summary>
		/// <returns></returns>
		public DataTable Select() {
			return Select(false, 0);
		}
        /// <summary>
		/// 执行查询 返回数据表
		/// </summary>
		/// <returns></returns>
		public DataTable Select(out int total)
        {
            // Dispose resets this flag after every query, so the total is only fetched through
            // this overload. Without paging the total is the number of rows returned.
            UseTotalPageCount = true;
            bool usePaging = pageSize > 0 && startPage > 0;
            DataTable dt = Select(false, 0);
            total = usePaging ? _page_total : (dt?.Rows.Count ?? 0);
            return dt;
        }

        /// <summary>
        /// 执行查询【带缓存】
        /// </summary>
        /// <param name="useCache">是否使用缓存</param>
        /// <param name="hourTime">时间：小时</param>
        /// <returns></returns>
        public DataTable Select(bool useCache,int hourTime) {
			string sql = string.Empty;
			string totalSql = string.Empty;
			OracleParameter[] parameters;
			BuilderSqlAndParameters(out sql, out totalSql, out parameters);
			// The count query and the page query share the same parameter array. The count runs
			// first because QueryTable resets the builder state.
			if(pageSize > 0 && startPage > 0)
            {
                if (UseTotalPageCount)
                {
                    try
                    {
                        _page_total = SelectScalr(totalSql, parameters);
                    }
                    catch
                    {
                        // A failed count resets the builder, as a failed query does.
                        Dispose();
                        throw;
                    }
                }
			}
			return QueryTable(sql, parameters);
		}


        /// <summary>
        /// 执行查询 返回数据库读取
        /// </summary>
        /// <returns></returns>
        public IDataReader DataReader()
        {
            string sql = string.Empty;
            string totalSql = string.Empty;
            OracleParameter[] parameters;
            BuilderSqlAndParameters(out sql, out totalSql, out parameters);
            if (pageSize > 0 && startPage > 0)
            {
                if (UseTotalPageCount)
                {
                    _page_total = SelectScalr(totalSql, parameters);
                }
            }
            return DataReadQuery(sql, parameters);
        }

        /// <summary>
        /// 执行查询 返回数据库读取
        /// </summary>
        /// <returns></returns>
        public T Select<T>()
        {
            string sql = string.Empty;
            string totalSql = string.Empty;
            OracleParameter[] parameters;
            BuilderSqlAndParameters(out sql, out totalSql, out parameters);
            // Takes the scalar from the first column of the first row. Paging still applies if it
            // was set.
            object val = ExecuteScalar(sql, parameters);
            if (val != null && val != DBNull.Value)
            {
                try
                {
                    Type inType = val.GetType();
                    Type outType = typeof(T);
                    if (!inType.Equals(outType))
                    {
                        // Convert.ChangeType turns, for example, an Oracle NUMBER returned as
                        // decimal 5 into int 5. It throws for types that are not IConvertible.
                        return (T)Convert.ChangeType(val, outType);
                    }
                    return (T)val;
                }
                catch (Exception ex)
                {
					Logger.Instance.Error("查询对象转换出错,Select<T>:", ex);
					throw ex;
                }
            }
            return default(T);
        }

		/// <summary>
		/// 判断是否存在
		/// </summary>
		/// <returns></returns>
		public bool Exists() {
			string sql = string.Empty;
			string totalSql = string.Empty;
			OracleParameter[] parameters;
			BuilderSqlAndParameters(out sql, out totalSql, out parameters);
			// The whole result is loaded only to test whether it has any rows.
			DataTable dt = QueryTable(sql, parameters);
			if (dt != null && dt.Rows.Count > 0)
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// 释放资源
		/// </summary>
		public void Dispose() {
			queryColumns.Clear();
			tables.Clear();
			queryAndWhere.Clear();
			parameters.Clear();
			where.Clear();
			queryOrWhere.Clear();
			groupByColumns.Clear();
			orderByColumns.Clear();
			pageSize = 0;
			startPage = 0;
            UseTotalPageCount = false;
        }

		/// <summary>
		/// 自定义分页字段名称
		/// </summary>
		/// <returns></returns>
		public ISelectBuilder PagingColumnName(string colName)
        {
			throw new NotImplementedException("Sqlserver专属分页字段");
		}


		#region 私有方法
		/// <summary>
		/// 生成查询执行本体
		/// </summary>
		/// <param name="sql"></param>
		/// <param name="totalsql"></param>
		/// <param name="parameters"></param>
		private void BuilderSqlAndParameters(out string sql, out string totalsql, out OracleParameter[] parameters) {
			sql = string.Empty;
			totalsql = string.Empty;
			parameters = null;
			int startIndex = 0;
			int endIndex = 0;
			bool usePaging = false;
			//将查询内容转换为字符串
			string tableName = tables.ToSplitString(",", "");
			string cols = queryColumns.ToSplitString(",", "");
			string colAndWhere = queryAndWhere.ToSplitString(" AND ", "");
			string OrWhere = queryOrWhere.ToSplitString(" OR ", "");
			string GroupCols = groupByColumns.ToSplitString(",", "");
			string orderBydbCols = orderByColumns.ToSplitString(",", "");
			if(startPage > 0 && pageSize > 0)
			{
                // Page 3 with size 20 gives endIndex 60 and startIndex 40. ROWNUM limits the ordered
                // query to 60 rows, and SELECT_TEXT_PAGE receives 40.
                endIndex = startPage * pageSize;
				startIndex = (startPage - 1) * pageSize;
				usePaging = true;
			}
			 
			sql = string.Format(SELECT_TEXT, cols, tableName);
			if (!string.IsNullOrEmpty(colAndWhere) || !string.IsNullOrEmpty(OrWhere))
			{
				sql += " WHERE ";
				if (!string.IsNullOrEmpty(colAndWhere) && !string.IsNullOrEmpty(OrWhere))
				{
					// The AND group and the OR group are joined with OR and no parentheses, giving
					// "a AND b OR c".
					sql += colAndWhere + " OR " + OrWhere;
				}
				else if (!string.IsNullOrEmpty(colAndWhere))
				{
					sql += colAndWhere;
				}
				else
				{
					sql += OrWhere;
				}
			}
			//分组条件
			if (!string.IsNullOrEmpty(GroupCols))
			{
				sql += " GROUP BY " + GroupCols;
			}
			// The count SQL is the plain query without ORDER BY, so it counts every matching row.
			totalsql = sql;
			//排序条件
			if (!string.IsNullOrEmpty(orderBydbCols))
			{
				sql += " ORDER BY " + orderBydbCols;
			}
			if (usePaging)
			{
				// ROWNUM, exposed as rowno, numbers the rows of the ordered query, so the page follows
				// the sort.
				sql = string.Format("SELECT /*+ first_rows +*/ ROWNUM AS rowno, tab.* FROM ({0}) tab WHERE ROWNUM <={1}", sql, endIndex);
				sql = string.Format(SELECT_TEXT_PAGE, sql, startIndex);
                totalsql = string.Format(PAGESQLTOTAL, totalsql);
			}
			parameters = GetSelectParameters();
		}
		#region 数据库操作
		private DataTable QueryTable(string sql, OracleParameter[] parameters) {
			try
			{
				DataSet qds = OracleHelper.ExecuteDataset(oracelProvider.DBConnectionString, CommandType.Text, sql, parameters);
				if (qds != null && qds.Tables.Count > 0)
				{
					return qds.Tables[0];
				}
				return null;
			}
			catch (Exception e)
			{
				throw new DataAccessException("执行查询数据异常", sql, e,string.Empty, parameters);
			}
			finally
			{
				// Every query resets the builder, whether it succeeds or fails.
				Dispose();
			}		
		}

		/// <summary>
		/// 执行查询返回数据读取器。
		/// </summary>
		/// <param name="query"></param>
		/// <param name="parameters"></param>
		/// <returns></returns>
		private IDataReader DataReadQuery(string sql, OracleParameter[] parameters)
		{
			try
			{
				return OracleHelper.ExecuteReader(oracelProvider.DBConnectionString, CommandType.Text, sql, parameters);
			}
			catch (Exception e)
			{
				throw new DataAccessException("执行查询数据异常", sql, e);
			}
			finally
			{
				// Only the builder fields are cleared here. The reader that is returned remains
				// the caller's to close.
				Dispose();
			}
		}

        /// <summary>
        /// 执行查询返回单个值。
        /// </summary>
        /// <param name="query"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private object ExecuteScalar(string sql, OracleParameter[] parameters)
        {
            try
            {
                return OracleHelper.ExecuteScalar(oracelProvider.DBConnectionString, CommandType.Text, sql, parameters);
            }
            catch (Exception e)
            {
                throw new DataAccessException("执行查询数据异常", sql, e);
            }
            finally
            {
                Dispose();
            }
        }
		#endregion
		#endregion
	}
}
