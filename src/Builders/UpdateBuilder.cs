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
	/// SQL数据更新生成器
	/// </summary>
	[Serializable]
	public class UpdateBuilder : BuilderBase, IUpdateBuilder {
		/// <summary>
		/// DataBuilder构造函数
		/// </summary>
		public UpdateBuilder()
        {

        }

        /// <summary>
        /// DataBuilder构造函数
        /// </summary>
        /// <param name="conStr"></param>
        public UpdateBuilder(string conStr)
        {
            oracelProvider = new OracleProvider();
            oracelProvider.DBConnectionString = conStr;
        }

        /// <summary>
        /// 设置更新表名
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public IUpdateBuilder Update(string table) {
			tableName = table;
			return this;
		}

		/// <summary>
		/// 设置更新字段
		/// </summary>
		/// <param name="Column"></param>
		/// <param name="val"></param>
		public IUpdateBuilder Column(string column, object val) {
			// Dictionary.Add throws ArgumentException if the same column is set twice.
			columns.Add(column, val);
			return this;
		}

		/// <summary>
		/// 设置更新条件
		/// </summary>
		/// <param name="Column"></param>
		/// <param name="val"></param>
		public IUpdateBuilder Where(string column, object val) {
			where.Add(column, val);
			return this;
		}

		/// <summary>
		/// 执行更新
		/// </summary>
		/// <returns>影响行数</returns>
		public int Execute() {
			return Execute(null);
		}

		/// <summary>
		/// 执行更新
		/// </summary>
		/// <returns>影响行数</returns>
		public int Execute(ITransaction trans) {
			// Each column becomes a named bind parameter taken from its key.
			string setString = columns.Keys.ToList().ToUpdateSetString(",", ":");
			string wherestring = where.Keys.ToList().ToWhereString(columns.Keys.ToList(), " AND ", ":");
			string exeSqltext = string.Format(UPDATE_TEXT, tableName, setString, wherestring);
			OracleParameter[] pParameters = GetCUDParameters();
			// An update without any condition is refused and returns 0, and the builder state is
			// cleared as after any update.
			if (this.where.Count == 0)
			{
				Logger.Instance.Warn("警告：全表更新,更新未带条件,无法执行, 表名称:【" + tableName + "】，SQL:" + exeSqltext);
				Dispose();
				return 0;
			}
			try
			{
				int count = 0;
				if (trans == null)
                {
					count = OracleHelper.ExecuteNonQuery(oracelProvider.DBConnectionString, CommandType.Text, exeSqltext, pParameters);
				}
				else
                {
					oraclelTrans = trans.TransObject as OracleTransaction;
					if (oraclelTrans == null)
					{
						throw new Exception("转换oracle事务错误");
					}
					count = OracleHelper.ExecuteNonQuery(oraclelTrans, CommandType.Text, exeSqltext, pParameters);
				}
				return count;
			}
			catch (Exception e)
			{
				throw new DataAccessException("执行更新数据表异常", tableName, e, exeSqltext, pParameters);
			}
			finally
			{
				// Columns, conditions and the table name are cleared whether the update succeeds
				// or fails.
				Dispose();
			}
		}

		/// <summary>
		/// 释放资源
		/// </summary>
		public void Dispose() {
			columns.Clear();
			where.Clear();
			tableName = string.Empty;
		}
	}
}
