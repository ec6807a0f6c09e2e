/*
 * Finds and caches the parameter lists of Oracle stored procedures. All caching goes through one
 * synchronized Hashtable keyed by connection string, a colon and the command text, with a suffix
 * when the return value is kept. The three-argument GetSpParameterSet and its internal overloads
 * run through GetSpParameterSetInternal. On a miss it derives the parameters from the driver in
 * DiscoverSpParameterSet, stores them and hands out clones, so callers can fill in values without
 * touching the cached arrays. The two-argument public overload instead queries USER_ARGUMENTS on
 * every call and caches nothing.
 */
using Oracle.ManagedDataAccess.Client;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.LogManager;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace QWPlatform.OraNoClientDataAccess.Provider
{
    public sealed class OracleProviderParameterCache
    {
        #region private
        private OracleProviderParameterCache() { }
        /// <summary>
        /// Entries are never removed. Two threads missing the same key may both discover it, and
        /// the later write replaces the earlier.
        /// </summary>
        private static Hashtable paramCache = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        ///OracleCommandBuilder中获取存储过程的参数
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="spName">存储名称</param>
        /// <param name="includeReturnValueParameter"></param>
        /// <returns></returns>
        private static OracleParameter[] DiscoverSpParameterSet(OracleConnection connection, string spName, bool includeReturnValueParameter)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            // A null or empty name is rejected before the connection is opened.
            if (spName == null || spName.Length == 0) throw new ArgumentNullException("spName");

            using OracleCommand cmd = new OracleCommand(spName, connection);

            cmd.CommandTimeout = Trace.SqlManager.ExeCommandTimeout;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.AddToStatementCache = false;
            cmd.BindByName = true;
            // The connection is opened only for DeriveParameters and closed right after; the
            // callers dispose it.
            DBConnectionProvider.Open(connection);
            // DeriveParameters asks the database for the procedure's argument list, so each cache
            // miss costs a round trip.
            OracleCommandBuilder.DeriveParameters(cmd);
            connection.Close();

            // Only a function has a return value, derived as its first parameter.
            if (!includeReturnValueParameter && cmd.Parameters.Count > 0 && cmd.Parameters[0].Direction == ParameterDirection.ReturnValue)
            {
                cmd.Parameters.RemoveAt(0);
            }

            OracleParameter[] discoveredParameters = new OracleParameter[cmd.Parameters.Count];

            cmd.Parameters.CopyTo(discoveredParameters, 0);

            foreach (OracleParameter discoveredParameter in discoveredParameters)
            {
                // Values are reset to DBNull so the cached set is a template that carries no
                // values.
                discoveredParameter.Value = DBNull.Value;
            }
            return discoveredParameters;

        }

        /// <summary>
        /// 克隆 参数
        /// </summary>
        /// <param name="originalParameters"></param>
        /// <returns></returns>
        private static OracleParameter[] CloneParameters(OracleParameter[] originalParameters)
        {

            // Each parameter is cloned, so changing a returned parameter's value does not alter
            // the cached one.
            OracleParameter[] clonedParameters = new OracleParameter[originalParameters.Length];

            for (int i = 0, j = originalParameters.Length; i < j; i++)
            {
                clonedParameters[i] = (OracleParameter)originalParameters[i].Clone();
            }
            return clonedParameters;
        }
        #endregion private methods, fields, constructors

        #region 缓存

        /// <summary>
        /// 为缓存增加参数数组
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="commandText">存储过程名或SQL 语句</param>
        /// <param name="commandParameters">要缓存的参数数组</param>
        public static void CacheParameterSet(string connectionString, string commandText, params OracleParameter[] commandParameters)
        {
            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");
            if (commandText == null || commandText.Length == 0) throw new ArgumentNullException("commandText");

            // This key equals the one GetSpParameterSetInternal builds when the return value is
            // excluded, so a set stored here for a procedure name is what that lookup then
            // returns. The caller's array is stored itself, not a copy.
            string hashKey = connectionString + ":" + commandText;

            paramCache[hashKey] = commandParameters;
        }

        /// <summary>
        /// 获取被缓存的参数
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="commandText">SQL语句或存储过程名</param>
        /// <returns>返回被缓存的参数</returns>
        public static OracleParameter[] GetCachedParameterSet(string connectionString, string commandText)
        {
            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");
            if (commandText == null || commandText.Length == 0) throw new ArgumentNullException("commandText");

            string hashKey = connectionString + ":" + commandText;

            OracleParameter[] cachedParameters = paramCache[hashKey] as OracleParameter[];
            if (cachedParameters == null)
            {
                return null;
            }
            else
            {
                // A clone is returned, so callers cannot change the stored set through it; a miss
                // gives null.
                return CloneParameters(cachedParameters);
            }
        }

        /// <summary>
        /// 获取指定存储过程时候指定连接的 参数集合
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="spName"></param>
        /// <returns></returns>
        public static OracleParameter[] GetSpParameterSet(string connectionString, string spName)
        {
            // Unlike the other overload, this does not check connectionString; an empty name
            // throws a plain Exception.
            if (string.IsNullOrEmpty(spName))
            {
                throw new Exception("没有指定过程名称,无法获取参数目录.");
            }

            string packageName = string.Empty;//包名称
            string proceName = string.Empty;//存储过程名称

            StringBuilder procSql = new StringBuilder();
            procSql.Append("SELECT U.ARGUMENT_NAME 参数, ");  // 参数
            procSql.Append(" U.IN_OUT 参数方向, "); // 方向
            procSql.Append(" U.DATA_TYPE 参数类型, "); // 类型
            procSql.Append(" U.POSITION 参数位置 "); // 位置
            procSql.Append(" FROM USER_ARGUMENTS U ");
            List<OracleParameter> queryParams = new List<OracleParameter>();
            // A dotted name is read as package and procedure: "PKG.PROC" gives package PKG and
            // object PROC, both upper-cased; with more dots only the first two parts are used.
            if (spName.Contains("."))
            {
                string[] name = spName.Split('.');
                packageName = name[0].Trim();
                proceName = name[1].Trim();
                procSql.Append(" WHERE U.PACKAGE_NAME = :PACKAGE_NAME ");
                queryParams.Add(new OracleParameter("PACKAGE_NAME", packageName.ToUpper()));
            }
            else
            {
                // A name without a dot matches only standalone procedures and functions.
                procSql.Append(" WHERE U.PACKAGE_NAME IS NULL ");
                proceName = spName;
            }
            // The non-null ARGUMENT_NAME filter drops the unnamed row Oracle lists for a
            // function's return value.
            procSql.Append(" AND U.OBJECT_NAME = :OBJECT_NAME AND ARGUMENT_NAME IS NOT NULL");
            queryParams.Add(new OracleParameter("OBJECT_NAME", proceName.ToUpper()));
            // An overloaded procedure yields the arguments of its first overload only.
            procSql.Append(" AND NVL(U.OVERLOAD, '1') = '1'");
            // Rows follow the argument order given by SEQUENCE.
            procSql.Append(" ORDER BY U.PACKAGE_NAME, U.OBJECT_NAME, U.OVERLOAD, U.SEQUENCE");
            string querySql = procSql.ToString();


            // USER_ARGUMENTS lists only objects owned by the connected user.
            using (OracleConnection conn = new OracleConnection(connectionString))
            {
                DBConnectionProvider.Open(conn);

                DataSet ds = OracleHelper.ExecuteDataset(conn, CommandType.Text, querySql, queryParams.ToArray());
                // A procedure with no matching rows gives an empty array, not null; null comes
                // only when no table is returned.
                if (ds != null && ds.Tables.Count > 0)
                {
                    DataTable dt = ds.Tables[0];
                    List<OracleParameter> ps = new List<OracleParameter>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        // The aliases in the SELECT are the names read here, so the two must
                        // change together.
                        string pname = dr.GetValueByName<string>("参数");
                        string pindir = dr.GetValueByName<string>("参数方向");
                        string ptype = dr.GetValueByName<string>("参数类型");
                        OracleParameter op = new OracleParameter();
                        op.ParameterName = pname;
                        // IN is Input, IN/OUT is InputOutput and OUT is Output.
                        op.Direction = pindir == "IN" ? ParameterDirection.Input : pindir == "IN/OUT" ? ParameterDirection.InputOutput : ParameterDirection.Output;
                        // Unlike discovered sets, no value is assigned here.
                        op.OracleDbType = OracleHelper.GetOraDBType(ptype);
                        ps.Add(op);
                    }
                    return ps.ToArray();

                }
                return null;
            }
        }

        /// <summary>
        /// 通过指定连接获取存储过程参数
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="spName">存储过程名称</param>
        /// <param name="includeReturnValueParameter">参数是否包含返回值参数true代表包含</param>
        /// <returns>返回参数</returns>
        public static OracleParameter[] GetSpParameterSet(string connectionString, string spName, bool includeReturnValueParameter)
        {

            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");
            if (spName == null || spName.Length == 0) throw new ArgumentNullException("spName");

            // The connection is used only for its string as cache key and, on a miss, for
            // discovery, and is then disposed.
            using (OracleConnection connection = new OracleConnection(connectionString))
            {
                return GetSpParameterSetInternal(connection, spName, includeReturnValueParameter);
            }
        }

        internal static OracleParameter[] GetSpParameterSet(OracleConnection connection, string spName)
        {
            // Always excludes a return value parameter.
            return GetSpParameterSet(connection, spName, false);
        }

        internal static OracleParameter[] GetSpParameterSet(OracleConnection connection, string spName, bool includeReturnValueParameter)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            // Discovery opens and closes a clone, so the caller's connection is left as it was.
            using (OracleConnection cloneConnection = (OracleConnection)connection.Clone())
            {
                return GetSpParameterSetInternal(cloneConnection, spName, includeReturnValueParameter);
            }
        }
        /// <summary>
        /// 获取指定的存储过程参数
        /// </summary>
        /// <param name="connection">连接对象</param>
        /// <param name="spName">存储过程名称</param>
        /// <param name="includeReturnValueParameter">参数是否包含返回值参数true代表包含</param>
        /// <returns>返回参数</returns>
        private static OracleParameter[] GetSpParameterSetInternal(OracleConnection connection, string spName, bool includeReturnValueParameter)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (spName == null || spName.Length == 0) throw new ArgumentNullException("spName");

            // For "PKG.PROC" the key is the connection string plus ":PKG.PROC", with ":include
            // ReturnValue Parameter" added when the return value is kept, so both variants are
            // cached separately.
            string hashKey = connection.ConnectionString + ":" + spName + (includeReturnValueParameter ? ":include ReturnValue Parameter" : "");

            OracleParameter[] cachedParameters = paramCache[hashKey] as OracleParameter[];
            if (cachedParameters == null)
            {
                cachedParameters = DiscoverSpParameterSet(connection, spName, includeReturnValueParameter);
                paramCache[hashKey] = cachedParameters;
            }

            // Every call returns fresh clones, on hits and misses alike.
            return CloneParameters(cachedParameters);
        }
        #endregion

    }
}
