/*
 * Runs SQL text and stored procedures against Oracle through one private Execute. Execute builds
 * the command, binds parameters by name, opens the connection if needed, runs a callback and then
 * clears the parameters off the command. The public methods differ in who owns the connection. The
 * connection-string overloads of ExecuteScalar, ExecuteDataset and ExecuteNonQuery create and
 * dispose their own connection. ExecuteReader and ExecuteProcRefCursor hand an open connection
 * back to the caller, and the transaction paths reuse the transaction's connection and leave it
 * open. The class also bulk-copies a DataTable, tests whether a database opens, keeps a
 * lock-guarded registry of table change notifications that all surface through one static event,
 * and maps data-dictionary type names to OracleDbType.
 */
using Oracle.ManagedDataAccess.Client;
using QWPlatform.DataIntface;
using QWPlatform.OraNoClientDataAccess.Trace;
using QWPlatform.SystemLibrary.LogManager;
using System;
using System.Collections.Generic;
using System.Data;

namespace QWPlatform.OraNoClientDataAccess.Provider
{
    /// <summary>
    /// Oracle数据库操作帮助类
    /// </summary>
    public static class OracleHelper
    {
        /// <summary>
        /// 已注册监听的表 连接字符串|表名/依赖对象
        /// </summary>
        private static readonly Dictionary<string, OracleDependency> dependencies = new Dictionary<string, OracleDependency>();

        /// <summary>
        /// 监听表数据变化事件,sender为OracleDependency
        /// </summary>
        public static event EventHandler OnTableChanage;

        #region 执行命令
        /// <summary>
        /// 在连接上执行命令,执行后参数从命令中移除,输出值仍在参数对象上
        /// </summary>
        private static T Execute<T>(OracleConnection connection, CommandType cmdType, string cmdText, IEnumerable<OracleParameter> commandParameters, Func<OracleCommand, T> run)
        {
            OracleCommand cmd = new OracleCommand(cmdText, connection);
            cmd.CommandType = cmdType;
            // The timeout is read from SqlManager for each new command, so changing
            // ExeCommandTimeout affects every later call.
            cmd.CommandTimeout = SqlManager.ExeCommandTimeout;
            // Builders name parameters with and without ':', and MERGE repeats a placeholder.
            cmd.BindByName = true;
            // A null parameter list is allowed, and the command then runs with no parameters.
            if (commandParameters != null)
            {
                foreach (OracleParameter parameter in commandParameters)
                {
                    cmd.Parameters.Add(parameter);
                }
            }
            try
            {
                // The open happens inside the try, so the finally clears the parameters even when
                // opening fails.
                DBConnectionProvider.Open(connection);
                return run(cmd);
            }
            finally
            {
                // A parameter held by one command cannot be added to another.
                cmd.Parameters.Clear();
            }
        }

        /// <summary>
        /// 执行查询返回首行首列,无行时返回null
        /// </summary>
        public static object ExecuteScalar(string connectionString, CommandType cmdType, string cmdText, params OracleParameter[] commandParameters)
        {
            using (OracleConnection connection = new OracleConnection(connectionString))
            {
                // The connection is disposed only after the scalar has been read, so the returned
                // value does not depend on the connection.
                return Execute(connection, cmdType, cmdText, commandParameters, cmd => cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// 执行查询返回数据集
        /// </summary>
        public static DataSet ExecuteDataset(string connectionString, CommandType cmdType, string cmdText, params OracleParameter[] commandParameters)
        {
            using (OracleConnection connection = new OracleConnection(connectionString))
            {
                // The DataSet is filled completely before the using block disposes the connection.
                return ExecuteDataset(connection, cmdType, cmdText, commandParameters);
            }
        }

        /// <summary>
        /// 在已有连接上执行查询返回数据集
        /// </summary>
        public static DataSet ExecuteDataset(OracleConnection connection, CommandType cmdType, string cmdText, params OracleParameter[] commandParameters)
        {
            return Execute(connection, cmdType, cmdText, commandParameters, cmd =>
            {
                DataSet ds = new DataSet();
                // Execute has already opened the connection, and Fill leaves an open connection
                // open. That is why the overload taking a caller's connection does not close it.
                new OracleDataAdapter(cmd).Fill(ds);
                return ds;
            });
        }

        /// <summary>
        /// 执行查询返回读取器,关闭读取器时关闭连接
        /// </summary>
        public static OracleDataReader ExecuteReader(string connectionString, CommandType cmdType, string cmdText, params OracleParameter[] commandParameters)
        {
            // The connection is not in a using block because the returned reader takes ownership
            // of it.
            OracleConnection connection = new OracleConnection(connectionString);
            try
            {
                // With CloseConnection, closing or disposing the reader closes this connection, so
                // the caller must dispose the reader.
                return Execute(connection, cmdType, cmdText, commandParameters, cmd => cmd.ExecuteReader(CommandBehavior.CloseConnection));
            }
            catch
            {
                // The connection is disposed only on failure. On success it belongs to the reader.
                // The bare throw keeps the original stack trace.
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// 执行命令返回影响行数
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, CommandType cmdType, string cmdText, params OracleParameter[] commandParameters)
        {
            using (OracleConnection connection = new OracleConnection(connectionString))
            {
                return Execute(connection, cmdType, cmdText, commandParameters, cmd => cmd.ExecuteNonQuery());
            }
        }

        /// <summary>
        /// 在事务中执行命令返回影响行数,事务连接保持打开
        /// </summary>
        public static int ExecuteNonQuery(OracleTransaction trans, CommandType cmdType, string cmdText, params OracleParameter[] commandParameters)
        {
            // The command runs on the transaction's connection, which is not closed here, so the
            // transaction can go on.
            return Execute(trans.Connection, cmdType, cmdText, commandParameters, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>
        /// 执行存储过程,输出值在参数对象上
        /// </summary>
        public static int ExecuteProc(string connectionString, string procName, List<OracleParameter> parameters, OracleTransaction trans)
        {
            // parameters must not be null, since ToArray is called on it. A non-null trans selects
            // the transaction overload.
            if (trans != null)
            {
                return ExecuteNonQuery(trans, CommandType.StoredProcedure, procName, parameters.ToArray());
            }
            return ExecuteNonQuery(connectionString, CommandType.StoredProcedure, procName, parameters.ToArray());
        }

        /// <summary>
        /// 执行带游标输出的存储过程,返回仍打开的连接以便读取游标
        /// </summary>
        public static OracleConnection ExecuteProcRefCursor(string connectionString, string procName, List<OracleParameter> parameters, OracleTransaction trans)
        {
            // The transaction's connection is reused when there is one. Otherwise a new connection
            // is created, and the caller must dispose it after reading the cursor.
            OracleConnection connection = trans?.Connection ?? new OracleConnection(connectionString);
            try
            {
                // The row count is discarded. What matters is the output values, including ref
                // cursors, which stay on the parameter objects. The connection is returned open so
                // those cursors can still be read.
                Execute(connection, CommandType.StoredProcedure, procName, parameters, cmd => cmd.ExecuteNonQuery());
                return connection;
            }
            catch
            {
                // Only a connection created here is disposed. A transaction's connection belongs
                // to the transaction.
                if (trans == null)
                {
                    connection.Dispose();
                }
                throw;
            }
        }
        #endregion

        /// <summary>
        /// 批量插入数据表
        /// </summary>
        /// <returns>插入行数</returns>
        public static int BatchInsert(string connectionString, DataTable dt, string tableName, List<DataCopyAttribute> columns)
        {
            using (OracleBulkCopy bulkCopy = new OracleBulkCopy(connectionString))
            {
                // OracleBulkCopy opens its own connection from the connection string, so it never
                // takes part in a caller's transaction.
                bulkCopy.DestinationTableName = tableName;
                bulkCopy.BulkCopyTimeout = SqlManager.ExeCommandTimeout;
                // A null columns list adds no mappings, and the copy then relies on
                // OracleBulkCopy's default column matching.
                columns?.ForEach(c => bulkCopy.ColumnMappings.Add(c.SourceColumn, c.DestinationColumn));
                bulkCopy.WriteToServer(dt);
                // The result is the source table's row count, not a count reported by the server.
                // A DataTable with 2 rows returns 2.
                return dt.Rows.Count;
            }
        }

        /// <summary>
        /// 测试数据库能否打开
        /// </summary>
        public static bool OpenDatabase(string connectionString)
        {
            try
            {
                using (OracleConnection connection = new OracleConnection(connectionString))
                {
                    DBConnectionProvider.Open(connection);
                    return connection.State == ConnectionState.Open;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a malformed connection string, is logged and reported as
                // false instead of thrown.
                Logger.Instance.Error("打开数据库失败", ex);
                return false;
            }
        }

        #region 监听表
        /// <summary>
        /// 注册监听表数据变化
        /// </summary>
        /// <param name="isReRegister">已注册时是否重新注册</param>
        /// <returns>注册的QueryID,已注册时为0</returns>
        public static int RegisterDependencyTable(string connectionString, string tableName, bool isReRegister)
        {
            // The key includes the connection string, so the same table under two connection
            // strings gets two registrations. Table names are matched case-sensitively, so
            // "QW_DEMO" and "qw_demo" count as different keys.
            string key = connectionString + "|" + tableName;
            // The lock serializes registering and unregistering and is held during the database
            // round trip.
            lock (dependencies)
            {
                // When the key is already registered and isReRegister is false, this returns 0
                // without contacting the database.
                if (dependencies.ContainsKey(key) && !isReRegister)
                {
                    return 0;
                }
                using (OracleConnection connection = new OracleConnection(connectionString))
                {
                    OracleDependency dependency = null;
                    Execute(connection, CommandType.Text, "SELECT * FROM " + tableName, null, cmd =>
                    {
                        // The dependency is attached to the command before it executes, because
                        // executing the command is what registers the query with the server.
                        dependency = new OracleDependency(cmd);
                        // Including ROWIDs makes each notification carry the ROWIDs of the changed
                        // rows.
                        dependency.RowidInfo = OracleRowidInfo.Include;
                        // With IsNotifiedOnce false, the registration survives its first
                        // notification and keeps reporting changes.
                        cmd.Notification.IsNotifiedOnce = false;
                        // Every registered table forwards to the single static OnTableChanage
                        // event, so one subscriber receives changes from all of them and tells
                        // them apart through the sender and event arguments.
                        dependency.OnChange += (sender, e) => OnTableChanage?.Invoke(sender, e);
                        return cmd.ExecuteNonQuery();
                    });
                    // The entry is stored only after execution succeeds. A failed registration
                    // leaves the dictionary unchanged, while a re-registration overwrites the
                    // earlier entry.
                    dependencies[key] = dependency;
                    // Only the first registered query ID is returned, converted to int.
                    return Convert.ToInt32(dependency.RegisteredQueryIDs[0]);
                }
            }
        }

        /// <summary>
        /// 注销监听表
        /// </summary>
        /// <returns>是否注销,未注册时为false</returns>
        public static bool UnRegisterDependencyTable(string connectionString, string tableName)
        {
            string key = connectionString + "|" + tableName;
            lock (dependencies)
            {
                if (!dependencies.TryGetValue(key, out OracleDependency dependency))
                {
                    return false;
                }
                using (OracleConnection connection = new OracleConnection(connectionString))
                {
                    // RemoveRegistration needs an open connection to the same database.
                    DBConnectionProvider.Open(connection);
                    dependency.RemoveRegistration(connection);
                }
                // The key is removed only after RemoveRegistration succeeds. If it throws, the
                // entry remains and unregistering can be tried again.
                dependencies.Remove(key);
                return true;
            }
        }
        #endregion

        /// <summary>
        /// 由数据字典中的类型名取Oracle参数类型
        /// </summary>
        public static OracleDbType GetOraDBType(string dataType)
        {
            // A null name switches on null and falls to the default, Varchar2. Matching ignores
            // case but needs the exact name. For example, "number" gives Decimal, while
            // "TIMESTAMP(6)" or "VARCHAR2" gives Varchar2.
            switch (dataType?.ToUpper())
            {
                case "NUMBER":
                case "INTEGER":
                case "FLOAT":
                    // NUMBER, INTEGER and FLOAT all bind as Decimal.
                    return OracleDbType.Decimal;
                case "BINARY_DOUBLE":
                    return OracleDbType.BinaryDouble;
                case "BINARY_FLOAT":
                    return OracleDbType.BinaryFloat;
                case "DATE":
                    return OracleDbType.Date;
                case "TIMESTAMP":
                    return OracleDbType.TimeStamp;
                case "CHAR":
                    return OracleDbType.Char;
                case "NCHAR":
                    return OracleDbType.NChar;
                case "NVARCHAR2":
                    return OracleDbType.NVarchar2;
                case "CLOB":
                    return OracleDbType.Clob;
                case "NCLOB":
                    return OracleDbType.NClob;
                case "BLOB":
                    return OracleDbType.Blob;
                case "RAW":
                    return OracleDbType.Raw;
                case "LONG":
                    return OracleDbType.Long;
                case "REF CURSOR":
                    return OracleDbType.RefCursor;
                default:
                    return OracleDbType.Varchar2;
            }
        }
    }
}
