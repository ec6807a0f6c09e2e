/*
 * Builds and runs a parameterized Oracle DELETE. Delete names the table and each Where adds a
 * condition. Execute joins the condition keys with AND as colon-prefixed binds, formats
 * DELETE_TEXT and runs the statement either on its own connection or inside the given transaction.
 * The table and conditions are cleared after every Execute, whether it succeeds or fails, so each
 * delete must be built again.
 */
using System;
using System.Linq;
using QWPlatform.DataIntface.Builders;
using QWPlatform.OraNoClientDataAccess.Provider;
using System.Data;
using QWPlatform.SystemLibrary;
using QWPlatform.DataIntface;
using Oracle.ManagedDataAccess.Client;

namespace QWPlatform.OraNoClientDataAccess.Builders
{
    [Serializable]
    public class DeleteBuilder : BuilderBase, IDeleteBulider
    {

        public DeleteBuilder()
        {
        }

        /// <summary>
        /// Creates the provider whose connection string Execute uses when no transaction is given;
        /// its setter throws on a null or empty string.
        /// </summary>
        public DeleteBuilder(string conStr)
        {
            oracelProvider = new OracleProvider();
            oracelProvider.DBConnectionString = conStr;
        }

        public IDeleteBulider Delete(string table)
        {
            tableName = table;
            return this;
        }

        public IDeleteBulider Where(string key, object val)
        {
            where.Add(key, val);
            return this;
        }

        public int Execute()
        {
            return Execute(null);
        }

        public int Execute(ITransaction trans)
        {

            string whereStr = where.Keys.ToList().ToWhereString(" AND ", ":");
            string sql = string.Format(DELETE_TEXT, tableName, whereStr);
            OracleParameter[] oraclePams = GetCUDParameters();
            try
            {
                if (trans == null)
                {
                    return OracleHelper.ExecuteNonQuery(oracelProvider.DBConnectionString, CommandType.Text, sql, oraclePams);

                }

                // A transaction that does not wrap an OracleTransaction is rejected before the
                // command runs.
                oraclelTrans = trans.TransObject as OracleTransaction;

                if (oraclelTrans == null)
                {
                    throw new Exception("转换oracle事务错误");
                }

                return OracleHelper.ExecuteNonQuery(oraclelTrans, CommandType.Text, sql, oraclePams);


            }
            catch (Exception ex)
            {

                throw new DataAccessException("数据表删除错误", tableName, ex, sql, oraclePams);
            }
            finally
            {
                Dispose();
            }
        }

        public void Dispose()
        {
            tableName = string.Empty;
            where.Clear();
        }
    }
}
