// Stand-in for the host platform's library QWPlatform.DataIntface: the builder interfaces, each
// declaring the public members of its class in this library.
using QWPlatform.DataIntface.Database;
using System;
using System.Collections.Generic;
using System.Data;

namespace QWPlatform.DataIntface.Builders
{
    /// <summary>
    /// 查询生成器
    /// </summary>
    public interface ISelectBuilder : IDisposable
    {
        ISelectBuilder From(string table);
        ISelectBuilder Columns(string columnName);
        ISelectBuilder Columns(params string[] columnNames);
        ISelectBuilder Where(string column);
        ISelectBuilder Where(string column, object val);
        ISelectBuilder OrWhere(string column, object val);
        ISelectBuilder OrWhere(string column);
        ISelectBuilder Parameters(string pName, object val);
        ISelectBuilder GroupBy(string column);
        ISelectBuilder OrderBy(string column);
        ISelectBuilder Paging(int startPage, int pageSize);
        ISelectBuilder PagingColumnName(string colName);
        DataTable Select();
        DataTable Select(out int total);
        DataTable Select(bool useCache, int hourTime);
        IDataReader DataReader();
        T Select<T>();
        bool Exists();
    }

    /// <summary>
    /// SQL构建器
    /// </summary>
    public interface ISqlBuilder : IDisposable
    {
        ISqlBuilder SqlText(string sql);
        ISqlBuilder Parameters(string pName, object value);
        ISqlBuilder Parameters(IDataParameter para);
        ISqlBuilder Parameters(IDataParameter[] paras);
        ISqlBuilder OracleOptimizer(string text);
        ISqlBuilder Paging(int startPage, int pageSize);
        ISqlBuilder PagingColumnName(string colName);
        DataTable Select();
        DataTable Select(out int total);
        DataTable Select(bool useCache, int hourTime);
        T Select<T>();
        int Execute();
        int Execute(ITransaction trans);
        bool Exists();
        IDataReader DataReader();
    }

    /// <summary>
    /// 插入生成器
    /// </summary>
    public interface IInsertBuilder : IDisposable
    {
        IInsertBuilder Insert(string table);
        IInsertBuilder Column(string column, object val);
        IInsertBuilder UpdateColumn(string column);
        IInsertBuilder MergeOnColumn(string column);
        int Execute();
        int Execute(ITransaction trans);
        int BulkToDB(DataTable dt, string targetTable);
        int BulkToDB(DataTable dt, string targetTable, List<DataCopyAttribute> attr);
    }

    /// <summary>
    /// 更新生成器
    /// </summary>
    public interface IUpdateBuilder : IDisposable
    {
        IUpdateBuilder Update(string table);
        IUpdateBuilder Column(string column, object val);
        IUpdateBuilder Where(string column, object val);
        int Execute();
        int Execute(ITransaction trans);
    }

    /// <summary>
    /// 删除生成器
    /// </summary>
    public interface IDeleteBulider : IDisposable
    {
        IDeleteBulider Delete(string table);
        IDeleteBulider Where(string key, object val);
        int Execute();
        int Execute(ITransaction trans);
    }

    /// <summary>
    /// 存储过程生成器
    /// </summary>
    public interface IProcedureBuilder : IDisposable
    {
        bool IsRefCursorToDataReader { get; set; }
        IProcedureBuilder Procedure(string storeName);
        IProcedureBuilder Paramter(string paraName, object value);
        IProcedureBuilder Paramter(string paraName, DbType dbtype, object value);
        IProcedureBuilder Paramter(IDataParameter para);
        IProcedureBuilder Paramter(IDataParameter[] paras);
        IProcedureBuilder ParamterOut(string paraName, bool isRefCursor = true);
        IProcedureBuilder ParamterOut(string paraName, DbType dbType, int size);
        T ParameterValue<T>(string paraName);
        int Execute();
        int Execute(ITransaction trans);
        IDbConnection ExecuteDataReader(ITransaction trans);
    }

    /// <summary>
    /// 数据库信息
    /// </summary>
    public interface IDataBaseBuilder : IDisposable
    {
        event OnTableChangeEventHandler OnTableChangeEvent;
        bool OpenDataBase();
        DateTime GetDateTime { get; }
        bool RegisterDependencyTable(string regTabName);
        bool UnRegisterDependencyTable(string regTabName);
        DataTable GetALLTables();
        DataTable GetAllViews();
        DataTable GetAllProcs();
        List<string> GetAllProcsIncodePackage();
        DataTable GetPackages();
        DataTable GetColumnByTabName(string tabName);
        IDataParameter CreateParameter();
        IDataParameter CreateParameter(string name, object value);
        IDataParameter[] GetProcedureParameter(string spName);
    }
}
