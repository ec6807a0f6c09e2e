// Stand-in for the host platform's library QWPlatform.DataIntface: only the members this library calls.
using System;
using System.Data;

namespace QWPlatform.DataIntface
{
    /// <summary>
    /// 数据库事务
    /// </summary>
    public interface ITransaction : IDisposable
    {
        ITransaction BeginTrans();
        void CommitTrans();
        void Rollback();
        void Rollback(string pointName);
        void Rollback(string pointName, bool isDispose);
        void SavePoint(string pointName);
        IDbTransaction TransObject { get; }
        string TransID { get; }
        string PointName { get; }
    }

    /// <summary>
    /// 批量导入时一个数据表列对应一个目标表列
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DataCopyAttribute : Attribute
    {
        public DataCopyAttribute(string sourceColumn, string destinationColumn)
        {
            SourceColumn = sourceColumn;
            DestinationColumn = destinationColumn;
        }

        /// <summary>
        /// DataTable中的列名
        /// </summary>
        public string SourceColumn { get; }

        /// <summary>
        /// 目标表中的列名
        /// </summary>
        public string DestinationColumn { get; }
    }
}
