/*
 * Owns one Oracle connection and transaction for a unit of work. BeginTrans opens a new connection
 * from the stored string and starts the transaction. It also starts a one-second timer that counts
 * down 300 ticks, then releases everything itself and logs the stack captured at begin. Commit and
 * the rollbacks end the work and release the connection, except rollbacks to a savepoint, which
 * keep it open. Dispose does the releasing for every path, the timer included, under locker, and
 * builders reach the driver transaction through TransObject.
 */
using QWPlatform.DataIntface;
using QWPlatform.OraNoClientDataAccess.Provider;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.LogManager;
using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using System.Threading;

namespace QWPlatform.OraNoClientDataAccess.Database
{
    /// <summary>
    /// 需要一个产生ITransaction的类
    /// </summary>
    [Serializable]
    public class Transaction : ITransaction
    {
        private string transID = string.Empty;
        private string pointName = string.Empty;
        private OracleTransaction trans;
        private OracleConnection transConnection;
        private string _conStr;
        /// <summary>
        /// Stack trace of the BeginTrans caller, logged only when the timer expires.
        /// </summary>
        private string trace = string.Empty;

        /// <summary>
        /// Serialises commit and rollback against Dispose, which the timer calls from a thread-pool
        /// thread.
        /// </summary>
        private object locker = new object();
        private Timer _timer;
        /// <summary>
        /// Timer ticks left; reset by each BeginTrans.
        /// </summary>
        private int remainTime = 300;
        public Transaction()
        {

        }
        public Transaction(string ConStr)
        {
            _conStr = ConStr;
        }

        public ITransaction BeginTrans()
        {
            // A new GUID per BeginTrans; empty before it and after Dispose.
            transID = Guid.NewGuid().ToString();
            remainTime = 300;
            transConnection = new OracleConnection(_conStr);
            DBConnectionProvider.Open(transConnection);
            trans = transConnection.BeginTransaction();
            trace = Environment.StackTrace;
            // Due time 0 and period 1000 ms: the first tick fires at once and leaves 299, so the
            // 300th tick, about 299 s after begin, reaches 0 and disposes.
            _timer = new Timer(
                (p) =>
                {
                    remainTime--;
                    if (remainTime <= 0)
                    {
                        Dispose();
                        Logger.Instance.Warn("事务已达到最大时间300s,未被提交，系统将自动释放该事务资源, 调用堆栈:\r\n" + trace);
                    }
                },
                null, 0, 1000);
            return this;
        }

        /// <summary>
        /// 非常说明
        /// </summary>
        public void CommitTrans()
        {
            try
            {
                // Commit holds the lock, so it cannot overlap with the timer's Dispose.
                lock (locker)
                {
                    if (trans != null)
                    {
                        trans.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("提交事务错误", ex);
                throw ex;
            }
            finally
            {
                // Runs on success and failure alike, so after a commit attempt the instance needs
                // a new BeginTrans.
                Dispose();
            }
        }

        /// <summary>
        /// 非常说明
        /// </summary>
        public void Rollback()
        {
            try
            {
                lock (locker)
                {
                    if (trans != null)
                    {
                        trans.Rollback();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("回滚事务错误", ex);
                throw ex;
            }
            finally
            {
                Dispose();
            }
        }

        /// <param name="pointName">保存点名称</param>
        public void Rollback(string pointName)
        {
            try
            {
                lock (locker)
                {
                    if (trans != null)
                    {
                        if (!string.IsNullOrEmpty(pointName))
                        {
                            trans.Rollback(pointName);
                            // Rolling back to a savepoint returns and keeps the transaction open.
                            return;
                        }
                        trans.Rollback();
                    }
                }
            }
            catch (Exception ex)
            {
                // Without a savepoint Dispose also runs again in finally; a second call only
                // disposes objects that are already released.
                Dispose();
                Logger.Instance.Error("回滚事务错误", ex);
                throw ex;
            }
            finally
            {
                // Only a full rollback releases resources; after a savepoint rollback the
                // connection, transaction and timer stay alive.
                if (string.IsNullOrEmpty(pointName))
                {
                    Dispose();
                }
            }
        }

        public void Rollback(string pointName, bool isDispose)
        {
            try
            {
                lock (locker)
                {
                    if (trans != null)
                    {
                        if (!string.IsNullOrEmpty(pointName))
                        {
                            trans.Rollback(pointName);
                            return;
                        }
                        trans.Rollback();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("回滚事务错误", ex);
                throw ex;
            }
            finally
            {
                // Disposal here depends only on isDispose. A savepoint rollback with true still
                // releases everything, because finally also runs after the return above. A failed
                // rollback with false leaves everything open.
                if (isDispose)
                {
                    Dispose();
                }
            }
        }

        /// <summary>
        /// 保存点
        /// </summary>
        /// <param name="pointName">名称</param>
        public void SavePoint(string pointName)
        {
            try
            {
                // The name is recorded even when no transaction exists, and Save is then skipped
                // without error.
                this.pointName = pointName;
                trans?.Save(pointName);
            }
            catch (Exception ex)
            {
                // A failed savepoint releases the whole transaction, not just the savepoint.
                Dispose();
                Logger.Instance.Error("保存事务错误", ex);
                throw ex;
            }
        }

        public IDbTransaction TransObject
        {
            get
            {
                // Null before BeginTrans; Dispose does not clear the field, so afterwards it still
                // returns the released object.
                return trans;
            }
        }

        public void Dispose()
        {
            try
            {
                lock (locker)
                {
                    if (trans != null)
                    {
                        trans.Dispose();
                    }
                    // The connection is closed only when it is open, and disposed in any state.
                    if (transConnection != null && transConnection.State == ConnectionState.Open)
                    {
                        transConnection.Close();
                    }
                    transConnection?.Dispose();
                    if (_timer != null)
                    {
                        _timer.Dispose();
                    }
                }

                // Cleared so TransID reads empty after release; failures in this method are
                // logged, not thrown.
                transID = string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("在释放事务过程中错误", ex);
            }
        }

        public string TransID
        {
            get
            {
                return transID;
            }
        }

        public string PointName
        {
            get
            {
                // Last name given to SavePoint; rollbacks and Dispose leave it unchanged.
                return pointName;
            }
        }
    }
}
