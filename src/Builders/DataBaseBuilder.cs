/*
 * Keeps an app-wide estimate of the Oracle server clock, relays table-change notifications to
 * subscribers, and lists objects in the current user's schema. The static constructor starts a
 * pool thread that advances a cached server time by one second each second and, whenever the
 * seconds reach zero, re-reads sysdate through the most recently constructed instance.
 * RegisterDependencyTable hooks a shared handler on OracleHelper's change event once, records
 * connection-string|table keys with their query ids, and starts a one-minute timer that
 * re-registers any key whose query id no longer appears in DBA_CQ_NOTIFICATION_QUERIES. Change
 * notifications become DependencyEventArgs and are raised through a static event, which the
 * interface event's accessors add to and remove from. The catalog and parameter methods pass the
 * instance's connection string to OracleHelper or the parameter cache.
 */
using QWPlatform.DataIntface.Builders;
using QWPlatform.DataIntface.Database;
using QWPlatform.OraNoClientDataAccess.Provider;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.LogManager;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Security.Policy;
using Oracle.ManagedDataAccess.Client;
using System.Data.Common;
namespace QWPlatform.OraNoClientDataAccess.Builders
{
    /// <summary>
    /// Most state here is static, so the clock, the notification handler, the check timer and the
    /// tracked registrations are shared by every instance in the process.
    /// </summary>
    [Serializable]
    public class DataBaseBuilder : BuilderBase, IDataBaseBuilder, IDisposable
    {
        /// <summary>
        /// Guards writes to _dbtime from both the ticking thread and SetDBTimeToApp.
        /// </summary>
        private static readonly object locker1 = new object();
        /// <summary>
        /// DB服务器时间
        /// </summary>
        private static DateTime _dbtime = DateTime.MinValue;
        /// <summary>
        /// 监听数据库变化 表名/queryid
        /// </summary>
        private static Dictionary<string, int> queryids = new Dictionary<string, int>();
        /// <summary>
        /// Created once, by the first successful pass through the setup block in
        /// RegisterDependencyTable.
        /// </summary>
        private static Timer _autoCheckListener;
        /// <summary>
        /// Read and set only under the lock on queryids, so the handler and timer are wired once.
        /// </summary>
        private static bool IsRegEvent = false;
        /// <summary>
        /// Each constructor overwrites this, so the clock thread resyncs through the newest
        /// instance's connection.
        /// </summary>
        private static DataBaseBuilder utilsBuider;
        /// <summary>
        /// Static, so a handler added through any instance receives changes from all registered
        /// tables.
        /// </summary>
        private static event OnTableChangeEventHandler DoTableChanage;
        static DataBaseBuilder()
        {
            //开启实时计算时间处理
            ThreadPool.QueueUserWorkItem((object state) =>
            {
                // The loop has no exit, so this pool thread lives as long as the process.
                while (true)
                {
                    // The sleep plus loop work makes each tick slightly longer than a second, so
                    // the clock drifts until the next resync corrects it.
                    Thread.Sleep(new TimeSpan(0, 0, 1));
                    lock (locker1)
                    {
                        _dbtime = _dbtime.AddSeconds(1);  //增加1秒
                    }
                    // Fires about once a minute: a cached time of 10:00:59 ticks to 10:01:00,
                    // Second is 0, and sysdate is read again. With no instance yet, no resync
                    // happens.
                    if (_dbtime.Second == 0 && utilsBuider != null)
                    {
                        //同步一次时间
                        utilsBuider.SetDBTimeToApp();
                    }

                }
            });
        }

        /// <summary>
        /// 获取数据库中所有对象
        /// </summary>
        private string sqlText = "Select OBJECT_Name as 表名, CREATED as 创建日期, LAST_DDL_TIME as 上次修改日期 From All_Objects o  Where o.Owner In (Select User From Dual) And o.Object_Type In ('{0}') Order By o.Object_Name";

        /// <summary>
        /// 构造方法-
        /// </summary>
        public DataBaseBuilder()
        {
            //进来只执行一次 有多个线程同时创建实例对象
            if (utilsBuider == null)
            {
                // Only the first instance syncs at once; later instances rely on the per-minute
                // resync.
                SetDBTimeToApp();
            }
            utilsBuider = this;
        }

        /// <summary>
        ///  带数据库连接字符串
        /// </summary>
        /// <param name="conStr">数据库连接字符系</param>
        public DataBaseBuilder(string conStr)
        {
            // This provider's connection string is used by every query and registration this
            // instance makes.
            this.oracelProvider = new OracleProvider();
            this.oracelProvider.DBConnectionString = conStr;
            //进来只执行一次 有多个线程同时创建实例对象
            if (utilsBuider == null)
            {
                SetDBTimeToApp();
            }
            utilsBuider = this;
        }

        /// <summary>
        /// The accessors forward to the static event, so a subscription outlives the instance it
        /// was made through.
        /// </summary>
        event OnTableChangeEventHandler IDataBaseBuilder.OnTableChangeEvent
        {
            add
            {
                DoTableChanage += value;
            }

            remove
            {
                DoTableChanage -= value;
            }
        }

        /// <summary>
        /// Returns whatever OracleHelper.OpenDatabase reports for this instance's connection
        /// string.
        /// </summary>
        public bool OpenDataBase()
        {
            return OracleHelper.OpenDatabase(oracelProvider.DBConnectionString);
        }


        /// <summary>
        /// Returns the cached clock without a database round trip; it stays DateTime.MinValue plus
        /// elapsed seconds until a sync succeeds.
        /// </summary>
        public DateTime GetDateTime
        {
            get
            {
                return _dbtime;
            }
        }

        /// <summary>
        /// A null or DBNull result leaves the clock unchanged, and any failure is only logged, so
        /// the clock keeps ticking from its previous value.
        /// </summary>
        private void SetDBTimeToApp()
        {
            try
            {
                object obj = this.ExecuteScalar("select sysdate from dual", null);
                if (obj != null && obj != DBNull.Value)
                {
                    lock (locker1)
                    {
                        _dbtime = (DateTime)obj;
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Warn("同步DB时间出错", exp);
            }
        }

        /// <summary>
        /// 支持查询返回单个值信息
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private object ExecuteScalar(string sql, OracleParameter[] parameters)
        {
            // Failures are wrapped in DataAccessException carrying the SQL text.
            try
            {
                return OracleHelper.ExecuteScalar(oracelProvider.DBConnectionString, CommandType.Text,sql,parameters);
            }
            catch (Exception e)
            {
                throw new DataAccessException("执行查询数据异常", sql, e);
            }
            finally
            {
                // Runs after every call, whether the query succeeded or threw.
                Dispose();
            }
        }


        /// <summary>
        /// 实现注册监听表
        /// </summary>
        /// <param name="regTabName"></param>
        /// <returns></returns>
        public bool RegisterDependencyTable(string regTabName)
        {
            // Only OracleException is caught and turned into false; any other exception reaches
            // the caller.
            try
            {
                // The notification handler and the check timer are static and shared by every
                // instance, so they are set up only once, under the lock; the handler is bound to
                // whichever instance registers first.
                lock (queryids)
                {
                    if (!IsRegEvent)
                    {
                        IsRegEvent = true;
                        OracleHelper.OnTableChanage += new EventHandler(OracleHelper_OnTableChanage);
                        //注册自动检查 监听表
                        _autoCheckListener = new Timer((obj) =>
                        {
                            // Pushes the next callback to int.MaxValue milliseconds while the
                            // check runs, so checks cannot overlap; a 90-second check delays the
                            // next one until 60 seconds after it finishes.
                            _autoCheckListener.Change(int.MaxValue, int.MaxValue);
                            try
                            {
                                TimeCallBack_CheckListener();
                            }
                            catch (Exception e)
                            {
                                Logger.Instance.Error("定时检查监听表错误", e);
                            }
                            finally
                            {
                                _autoCheckListener.Change(60 *  1000, 60 * 1000);
                            }
                        });
                        // The first check fires 60 seconds after the first registration.
                        _autoCheckListener.Change(60 * 1000, 60 * 1000);
                    }
                }
                // Key format is connection string, a pipe, then table name; the periodic check
                // splits it back on the pipe.
                var keyname = this.oracelProvider.DBConnectionString + "|" + regTabName;
                // Registration runs outside the lock, so concurrent calls for the same table may
                // both reach the database.
                var queryid = OracleHelper.RegisterDependencyTable(oracelProvider.DBConnectionString, regTabName, false);
                lock (queryids)
                {
                    // Only the first key with a positive query id is tracked; a duplicate key or a
                    // non-positive id is just logged.
                    if (!queryids.ContainsKey(keyname) && queryid > 0)
                    {
                        queryids.Add(keyname, queryid);
                    }
                    else
                    {
                        Logger.Instance.Info("数据表已被注册监听,无法接收事件。表名称:" + regTabName);
                    }
                }
                // Returns true even when the registration was not tracked.
                return true;
            }
            catch (OracleException ex)
            {
                Logger.Instance.Error("注册监听表错误", ex);
                return false;
            }
        }

        /// <summary>
        /// 表数据变化的事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OracleHelper_OnTableChanage(object sender, EventArgs e)
        {
            // Notifications of any other argument type are ignored.
            OracleNotificationEventArgs ncea = e as OracleNotificationEventArgs;
            if (ncea != null)
            {
                var mdt = ncea.Details;
                //ResourceName,RowId,Type,Source
                //ResourceName 数据表名
                //所影响的行的ROWID信息
                string tabname = mdt.GetValueByName<string>("ResourceName");
                // Reads the table name and affected ROWID from the notification's Details.
                string rowid = mdt.GetValueByName<string>("Rowid");
                // The cast assumes the sender is an OracleDependency and throws if it is not.
                DependencyEventArgs obj = new DependencyEventArgs(tabname, rowid, ncea.Info, ((OracleDependency)sender).DataSource);
                // Subscribers run synchronously on the notifying thread, before the log line is
                // written.
                DoTableChanage?.Invoke(sender, obj);
                Logger.Instance.Info($"表数据变更:{tabname},事件注册:{DoTableChanage != null},类型：{obj.DoType.ToString()}");
            }
        }

        /// <summary>
        /// 注销监听表
        /// </summary>
        /// <param name="regTabName"></param>
        /// <returns></returns>
        public bool UnRegisterDependencyTable(string regTabName)
        {
            // The table leaves the tracked set, so the periodic check does not register it again.
            lock (queryids)
            {
                // Removing a key that is not tracked does nothing; the return value comes from
                // OracleHelper alone.
                queryids.Remove(oracelProvider.DBConnectionString + "|" + regTabName);
            }
            return OracleHelper.UnRegisterDependencyTable(oracelProvider.DBConnectionString, regTabName);
        }

        /// <summary>
        /// 检查监听队列中的Id是否存在
        /// </summary>
        private void TimeCallBack_CheckListener()
        {
            // Holds the lock on queryids, not the clock's locker1, during the whole check, so
            // the one-second clock tick goes on while the database round trips run.
            lock (queryids)
            {
                if(queryids.Count>0)
                {
                    // Keys are copied first because CheckDBListenerByQueryId may assign
                    // queryids[key], which would break enumeration of the live key collection.
                    List<string> keys = new List<string>();
                    foreach (var key in queryids.Keys)
                    {
                        keys.Add(key);
                    }

                    foreach (var key in keys)
                    {
                        var qid = queryids[key];
                        var ss = key.Split('|');
                        // A key whose connection string or table name contains a pipe splits into
                        // more than two parts and is skipped.
                        if (ss.Length == 2)
                        {
                            string connectionStr = ss[0];
                            string regTabName = ss[1];
                            this.CheckDBListenerByQueryId(connectionStr, regTabName, qid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 检查某个数据库监听是否失效，
        /// </summary>
        /// <param name="conStr"></param>
        /// <param name="regTabName"></param>
        /// <param name="queryid"></param>
        private void CheckDBListenerByQueryId(string conStr, string regTabName, int queryid)
        {
            // The query id is an int, so interpolating it into the SQL text yields only digits and
            // an optional minus sign.
            var sql = $"select regid from DBA_CQ_NOTIFICATION_QUERIES where QueryID={queryid}";
            var isDep = OracleHelper.ExecuteScalar(conStr, CommandType.Text, sql);
            //查询不到
            if (isDep == null)
            {
                // A null result, taken as no live registration for that query id, triggers
                // re-registration.
                var keyname = conStr + "|" + regTabName;
                var qid = OracleHelper.RegisterDependencyTable(conStr, regTabName, true);
                if (qid > 0)
                {
                    // Overwrites the stale id; this runs under the caller's lock on queryids.
                    queryids[keyname] = qid;
                    Logger.Instance.Warn("重新注册表:[" + regTabName + "]监听成功，QueryID:" + qid);
                }
                else
                {
                    // The old id stays tracked, so the next check tries again.
                    Logger.Instance.Warn("数据表:[" + regTabName + "]已被其它应用监听，无法再次注册，当前查询ID：" + queryid);
                }
            }
        }


        /// <summary>
        /// 获取数据库中所有表名
        /// </summary>
        /// <returns></returns>
        public DataTable GetALLTables()
        {
            // Fills the object-type placeholder; the result covers only the connecting user's
            // objects and is null if no table came back.
            DataSet ldts = OracleHelper.ExecuteDataset(oracelProvider.DBConnectionString, CommandType.Text,string.Format(sqlText, "TABLE"));
            return ldts.Tables.Count > 0 ? ldts.Tables[0] : null;
        }

        /// <summary>
        /// 获取所有视图
        /// </summary>
        /// <returns></returns>
        public DataTable GetAllViews()
        {
            DataSet lvdts = OracleHelper.ExecuteDataset(oracelProvider.DBConnectionString, CommandType.Text, string.Format(sqlText, "VIEW"));
            return lvdts.Tables.Count > 0 ? lvdts.Tables[0] : null;
        }

        /// <summary>
        /// 用户独立的存储过程
        /// </summary>
        /// <returns></returns>
        public DataTable GetAllProcs()
        {
            DataSet lpdts = OracleHelper.ExecuteDataset(oracelProvider.DBConnectionString, CommandType.Text, string.Format(sqlText, "PROCEDURE"));
            return lpdts.Tables.Count > 0 ? lpdts.Tables[0] : null;
        }


        /// <summary>
        /// 程序包中的存储过程
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllProcsIncodePackage()
        {
            List<string> ProcNames = new List<string>();
            // Each name is formatted as package name, a dot, then procedure name.
            string sql = "select Object_Name||'.'||procedure_name as 名称 from User_Procedures where procedure_name is not null and object_type = 'PACKAGE' ";
            DataSet lpdts = OracleHelper.ExecuteDataset(oracelProvider.DBConnectionString, CommandType.Text, sql);
            // No result yields an empty list, not null.
            if (lpdts != null && lpdts.Tables.Count > 0)
            {
                var dt = lpdts.Tables[0];
                if (dt != null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        string name = row.GetValueByName<string>("名称");
                        ProcNames.Add(name);
                    }
                }
            }
            return ProcNames;
        }

        /// <summary>
        /// 获取所有的程序包
        /// </summary>
        /// <returns></returns>
        public DataTable GetPackages()
        {
            DataSet ldts = OracleHelper.ExecuteDataset(oracelProvider.DBConnectionString, CommandType.Text, string.Format(sqlText, "PACKAGE"));
            return ldts.Tables.Count > 0 ? ldts.Tables[0] : null;
        }

        /// <summary>
        /// 获取某个表下的所有列的信息
        /// </summary>
        /// <param name="tabName"></param>
        /// <returns></returns>
        public DataTable GetColumnByTabName(string tabName)
        {
            // The outer joins keep columns that have no comment; only the column names are
            // returned, in column order.
            string sql = "SELECT t.Column_Name as 字段名 FROM   User_Tab_Columns t,  User_Col_Comments c  WHERE t.Table_Name = c.Table_Name(+) AND t.Column_Name = c.Column_Name(+) AND t.Table_Name = :tabName  ORDER BY t.Column_Id";
            try
            {
                // A null table name is bound as DBNull, which matches no row.
                OracleParameter[] parameters = new OracleParameter[] { new OracleParameter("tabName", (object)tabName ?? DBNull.Value) };
                DataSet lpdts = OracleHelper.ExecuteDataset(oracelProvider.DBConnectionString, CommandType.Text, sql, parameters);
                return lpdts.Tables.Count > 0 ? lpdts.Tables[0] : null;
            }
            catch (Exception e)
            {
                throw new DataAccessException("执行查询数据异常", sql, e);
            }
            finally
            {
                // Dispose runs after the query, whether it succeeded or threw.
                Dispose();
            }
        }

        /// <summary>
        /// Lets callers build Oracle parameters through the interface without referencing the
        /// Oracle client.
        /// </summary>
        public IDataParameter CreateParameter()
        {
            return new OracleParameter();
        }

        public IDataParameter CreateParameter(string name, object value)
        {
            return new OracleParameter(name, value);
        }


        /// <summary>
        /// 获取存储参数集合
        /// </summary>
        /// <param name="spName">存储名称</param>
        /// <returns></returns>
        public IDataParameter[] GetProcedureParameter(string spName)
        {
            // The parameter set is looked up by this instance's connection string and the
            // procedure name.
            return OracleProviderParameterCache.GetSpParameterSet(oracelProvider.DBConnectionString, spName);
        }
    }
}
