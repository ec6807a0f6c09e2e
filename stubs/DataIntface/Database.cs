// Stand-in for the host platform's library QWPlatform.DataIntface: only the members this library calls.
using System;

namespace QWPlatform.DataIntface.Database
{
    /// <summary>
    /// 数据提供器
    /// </summary>
    public interface IDataProvider
    {
        string DBConnectionString { get; set; }
        void DatabaseConnection(string connStr);
        string GetDALAssemblyNameSpace();
        string GetDALAssemblyNameTransSpace();
    }

    /// <summary>
    /// 表数据变化事件
    /// </summary>
    public delegate void OnTableChangeEventHandler(object sender, DependencyEventArgs e);

    /// <summary>
    /// 表数据变化事件参数
    /// </summary>
    public class DependencyEventArgs : EventArgs
    {
        public DependencyEventArgs(string tableName, string rowId, Enum doType, string dataSource)
        {
            TableName = tableName;
            RowId = rowId;
            DoType = doType;
            DataSource = dataSource;
        }

        /// <summary>
        /// 数据表名
        /// </summary>
        public string TableName { get; }

        /// <summary>
        /// 所影响行的ROWID
        /// </summary>
        public string RowId { get; }

        /// <summary>
        /// 变化类型
        /// </summary>
        public Enum DoType { get; }

        /// <summary>
        /// 数据源
        /// </summary>
        public string DataSource { get; }
    }
}
