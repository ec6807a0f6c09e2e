/*
 * Calls an Oracle stored procedure with an ordered list of parameters and reads back its output
 * values. A caller first names the procedure with Procedure, which clears earlier parameters and
 * closes any connection kept from an earlier reader call. The caller then adds input and output
 * parameters and runs Execute or ExecuteDataReader through OracleHelper, using the connection
 * string held by the provider. Execution does not clear the parameter list, so ParameterValue can
 * read output values afterwards; only Dispose or the next Procedure call clears it. Failures are
 * rethrown as DataAccessException carrying the procedure name and a copy of the parameters.
 */
using Oracle.ManagedDataAccess.Client;
using QWPlatform.DataIntface;
using QWPlatform.DataIntface.Builders;
using QWPlatform.OraNoClientDataAccess.Provider;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.CustomException;
using QWPlatform.SystemLibrary.LogManager;
using System;
using System.Collections.Generic;
using System.Data;

namespace QWPlatform.OraNoClientDataAccess.Builders
{
    /// <summary>
    /// Sql存储过程生成器
    /// </summary>
    [Serializable]
    public class ProcedureBuilder : BuilderBase, IProcedureBuilder
    {
        /// <summary>
        /// Connection returned by the last ExecuteDataReader call, kept so that Dispose, and
        /// through it the next Procedure call, can close it.
        /// </summary>
        private IDbConnection dbConnection;
        /// <summary>
        /// Name passed to OracleHelper as the procedure to run; Dispose sets it back to empty.
        /// </summary>
        private string _storeName = string.Empty;
        /// <summary>
        /// Parameters in the order they were added; the whole list goes to OracleHelper, and
        /// ParameterValue searches it after execution.
        /// </summary>
        private List<OracleParameter> _paramters = new List<OracleParameter>();
        /// <summary>
        /// DataBuilder构造函数
        /// </summary>
        public ProcedureBuilder()
        {

        }
        /// <summary>
        /// DataBuilder构造函数
        /// </summary>
        /// <param name="conStr"></param>
        public ProcedureBuilder(string conStr)
        {
            // Execute and ExecuteDataReader read the connection string from this provider.
            oracelProvider = new OracleProvider();
            oracelProvider.DBConnectionString = conStr;
        }

        /// <summary>
        /// 是否需要解析游标类型为DataReader
        /// </summary>
        public bool IsRefCursorToDataReader { get; set; }

        /// <summary>
        /// 设置存储过程名称
        /// </summary>
        /// <param name="storeName"></param>
        /// <returns></returns>
        public IProcedureBuilder Procedure(string storeName)
        {
            // Dispose runs first, so parameters must be added after this call; any added before it
            // are dropped.
            Dispose();
            this._storeName = storeName;
            return this;
        }

        /// <summary>
        /// 设置参数附加参数 值不能为NULL
        /// </summary>
        /// <param name="paraName">参数名称</param>
        /// <param name="value">参数值</param>
        /// <returns></returns>
        public IProcedureBuilder Paramter(string paraName, object value)
        {
            // No type is set here, so the Oracle type is inferred by OracleParameter from the
            // value.
            this._paramters.Add(new OracleParameter(paraName, value));
            return this;
        }
        /// <summary>
        /// 设置参数附加参数
        /// </summary>
        /// <param name="paraName">参数名称</param>
        /// <param name="dbtype">数据类型</param>
        /// <param name="value">参数值</param>
        /// <returns></returns>
        public IProcedureBuilder Paramter(string paraName, DbType dbtype, object value)
        {
            OracleParameter pr = new OracleParameter(paraName, value);
            // The Oracle type is derived by the base class from both the given DbType and the
            // value.
            pr.OracleDbType = ConvertToOracleDBType(dbtype, value);
            this._paramters.Add(pr);
            return this;
        }

        /// <summary>
        /// 设置储过程参数列表
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public IProcedureBuilder Paramter(IDataParameter para)
        {
            if (para != null)
            {
                // Only the name, the value and a converted type are carried over into the new
                // OracleParameter.
                OracleParameter pr = new OracleParameter(para.ParameterName, para.Value);
                pr.OracleDbType = ConvertToOracleDBType(para.DbType, para.Value);
                this._paramters.Add(pr);
            }
            return this;
        }

        /// <summary>
        /// 设置储过程参数列表
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public IProcedureBuilder Paramter(IDataParameter[] paras)
        {
            // A null array adds nothing and still returns the builder for chaining.
            if (paras != null)
            {
                foreach (var item in paras)
                {
                    OracleParameter pr = new OracleParameter(item.ParameterName, item.Value);
                    pr.OracleDbType = ConvertToOracleDBType(item.DbType, item.Value);
                    this._paramters.Add(pr);
                }
            }
            return this;
        }

        /// <summary>
        /// 设置参数附加输出型参数
        /// </summary>
        /// <param name="paraName">参数名称</param>
        /// <param name="isRefCursor">参数值</param>
        /// <returns></returns>
        public IProcedureBuilder ParamterOut(string paraName, bool isRefCursor = true)
        {
            // Creates an output parameter of RefCursor type with no size and no value.
            OracleParameter op = new OracleParameter(paraName, OracleDbType.RefCursor, ParameterDirection.Output);
            this._paramters.Add(op);
            return this;
        }

        /// <summary>
        /// 设置参数附加输出型参数
        /// </summary>
        /// <param name="paraName">参数名称</param>
        /// <param name="value">参数值</param>
        /// <returns></returns>
        public IProcedureBuilder ParamterOut(string paraName, DbType dbType, int size)
        {
            // No value exists yet for an output parameter, so null is passed to the type
            // conversion.
            OracleDbType ocstype = ConvertToOracleDBType(dbType, null);
            // The size is passed to the provider as the parameter size, and the direction is
            // Output so ParameterValue will accept it.
            OracleParameter op = new OracleParameter(paraName, ocstype, size, null, ParameterDirection.Output);
            this._paramters.Add(op);
            return this;
        }


        /// <summary>
        /// 通过存储过程的参数索引器【获取输出字段的返回值】
        /// </summary>
        /// <typeparam name="T">返回值的类型</typeparam>
        /// <param name="paraName"></param>
        /// <returns></returns>
        public T ParameterValue<T>(string paraName)
        {
            // List.Find matches the name exactly and returns the first match, so with duplicate
            // names only the earliest added parameter is read.
            OracleParameter parameter = this._paramters.Find(p => p.ParameterName == paraName);
            // Input parameters, unknown names, and outputs left null or DBNull all fall through to
            // default(T).
            if (parameter != null && parameter.Direction == ParameterDirection.Output && parameter.Value != null && parameter.Value != DBNull.Value)
            {
                try
                {
                    // A direct cast is used when the provider type already matches. Otherwise the
                    // value is converted, then returned through dynamic so that implicit
                    // conversions are resolved at runtime.
                    if (parameter.Value is T)
                    {
                        return (T)parameter.Value;
                    }
                    else
                    {
                        dynamic val = ConvertToProgramType(parameter.Value);
                        return val;
                    }
                }
                catch (Exception ex)
                {
                    // Any conversion failure, from either branch, is rethrown with the parameter
                    // name attached.
                    throw new DataConvertException("输出参数值类型转换异常,请检查参数类型", paraName, ex);
                }

            }
            // For example, an int request returns 0 and a string request returns null.
            return default(T);
        }
        /// <summary>
        /// 执行存储过程
        /// </summary>
        /// <returns>影响行数</returns>
        public int Execute()
        {
            // Passing null runs the procedure outside any transaction.
            return Execute(null);
        }

        /// <summary>
        /// 执行存储过程
        /// </summary>
        /// <returns>影响行数</returns>
        public int Execute(ITransaction trans)
        {
            try
            {
                int count = 0;
                if (trans == null)
                {
                    count = OracleHelper.ExecuteProc(oracelProvider.DBConnectionString, this._storeName, this._paramters, null);
                }
                else
                {
                    // A transaction object that is not an OracleTransaction arrives at
                    // OracleHelper as null.
                    count = OracleHelper.ExecuteProc(oracelProvider.DBConnectionString, this._storeName, this._paramters, trans.TransObject as OracleTransaction);
                }
                return count;
            }
            catch (Exception e)
            {
                // The parameter array is a copy of the list at the time of the failure, so the
                // exception keeps the values that were sent.
                throw new DataAccessException("执行存储过程出现异常", this._storeName, e, string.Empty, _paramters.ToArray());
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Clearing the list also makes later ParameterValue calls return default(T).
            _paramters.Clear();
            this._storeName = string.Empty;
            // The null check makes this a no-op when ExecuteDataReader has not run.
            this.dbConnection?.Close();
        }
        /// <summary>
        /// 执行返回带Ref cursor的过程
        /// </summary>
        /// <returns></returns>
        public IDbConnection ExecuteDataReader(ITransaction trans)
        {
            try
            {
                if (trans == null)
                {
                    // The connection is stored before it is returned so Dispose can close it
                    // later; the caller should not need a second handle to release it.
                    this.dbConnection = OracleHelper.ExecuteProcRefCursor(oracelProvider.DBConnectionString, this._storeName, this._paramters, null);
                }
                else
                {
                    this.dbConnection = OracleHelper.ExecuteProcRefCursor(oracelProvider.DBConnectionString, this._storeName, this._paramters, trans.TransObject as OracleTransaction);
                }
                return this.dbConnection;
            }
            catch (Exception e)
            {
                throw new DataAccessException("执行存储过程出现异常", this._storeName, e, string.Empty, this._paramters.ToArray());
            }
        }
    }
}
