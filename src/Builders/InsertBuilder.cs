/*
 * Builds and runs either a plain INSERT or an Oracle MERGE that updates a matching row or inserts
 * a new one. Column collects name/value pairs, MergeOnColumn picks the columns the match is made
 * on, and UpdateColumn picks the columns rewritten on a match. Execute turns the collected names
 * into SQL with colon-prefixed binds and takes the values from GetCUDParameters. MERGE is used
 * only when both merge lists are non-empty. All collected state is cleared in finally after each
 * Execute.
 */
using QWPlatform.DataIntface;
using QWPlatform.DataIntface.Builders;
using QWPlatform.OraNoClientDataAccess.Provider;
using QWPlatform.SystemLibrary.CustomException;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Oracle.ManagedDataAccess.Client;
using QWPlatform.SystemLibrary;

namespace QWPlatform.OraNoClientDataAccess.Builders
{
    [Serializable]
    public class InsertBuilder : BuilderBase, IInsertBuilder
    {
        /// <summary>
        /// Columns set on a match; UpdateColumn only accepts names already passed to Column.
        /// </summary>
        List<string> _mergeUpdateColumns = new List<string>();
        List<string> _mergeWhereColumns = new List<string>();
     
        /// <summary>
        /// {0} is the table, {1} the USING select list, {2} the ON conditions, {3} the SET list and
        /// {4} the insert branch.
        /// </summary>
        string mergeSql = "/*自动生成脚本，合并更新或插入*/ MERGE INTO {0} T1 USING(SELECT {1} FROM dual) T2 ON({2}) WHEN MATCHED THEN "+
            "    UPDATE SET {3} WHEN NOT MATCHED THEN   {4}";

        public InsertBuilder()
        { }

        public InsertBuilder(string conStr)
        {
            oracelProvider = new OracleProvider();
            oracelProvider.DBConnectionString = conStr;
        }

        public IInsertBuilder Insert(string table)
        {
            tableName = table;
            return this;
        }

        /// <summary>
        /// A repeated column name is ignored, so the first value given wins.
        /// </summary>
        public IInsertBuilder Column(string column, object val)
        {
            if (!columns.ContainsKey(column))
            {
                columns.Add(column, val);
            }
            return this;
        }


        /// <summary>
        /// Must follow the Column call for the same name, or it is silently skipped; a name already
        /// used as a merge condition throws.
        /// </summary>
        public IInsertBuilder UpdateColumn(string column)
        {
            if (!_mergeUpdateColumns.Contains(column) && columns.ContainsKey(column))
            {
                if (_mergeWhereColumns.Contains(column))
                {
                    throw new ArgsException("合并表的条件列:" + column + ",不允许同时存在于更新列中", "MergeUpdateColumn");
                }
                _mergeUpdateColumns.Add(column);
            }
            return this;
        }

        public IInsertBuilder MergeOnColumn(string column)
        {
            if (!_mergeWhereColumns.Contains(column))
            {
                if (_mergeUpdateColumns.Contains(column))
                {
                    throw new ArgsException("合并表的条件列:" + column + ",不允许同时存在于更新列中", "MergeOnColumn");
                }
                _mergeWhereColumns.Add(column);
            }
            return this;
        }

        public int Execute()
        {
            return Execute(null);
        }

        public int Execute(ITransaction trans)
        {
            string comulmnStr = columns.Keys.ToList().ToSplitString(",", string.Empty);
            string valueStr = columns.Keys.ToList().ToSplitString(",", ":");

            string sql = string.Empty;


            // With columns ID and NAME, MergeOnColumn("ID") and UpdateColumn("NAME"), this builds
            // USING(SELECT :ID as ID FROM dual) T2 ON( T1.ID = T2.ID) and UPDATE SET NAME=:NAME,
            // and inserts both columns when no row matches.
            if (_mergeWhereColumns.Count > 0 && _mergeUpdateColumns.Count > 0)
            {
                List<string> usingColumns = new List<string>();
                List<string> updateColumns = new List<string>();

                _mergeWhereColumns.ForEach(c => { usingColumns.Add(":" + c + " as " + c); });
                _mergeUpdateColumns.ForEach(c => { updateColumns.Add(c + "=:" + c); });


                List<string> onColumns = new List<string>();
                _mergeWhereColumns.ForEach(c => { onColumns.Add(string.Format(" T1.{0} = T2.{0}", c)); });

                

                string onClause = onColumns.ToSplitString(" AND ", string.Empty);
                string updateClause = updateColumns.ToSplitString(",", string.Empty);
                // INSERT_TEXT is formatted without a table and its " INTO " is removed, because
                // the insert branch of a MERGE targets the MERGE table and names none itself.
                string insertStr = string.Format(INSERT_TEXT, string.Empty, comulmnStr, valueStr);
                insertStr = insertStr.Replace(" INTO "," ");
                sql = string.Format(mergeSql,
                    tableName,
                    usingColumns.ToSplitString(",", string.Empty),
                    onClause,
                    updateClause,
                    insertStr
                    );
            }
            else
            {
                // Either merge list alone is not enough: MergeOnColumn without UpdateColumn still
                // gives a plain INSERT.
                sql = string.Format(INSERT_TEXT, tableName, comulmnStr, valueStr);
            }
            OracleParameter[] oraclePams = GetCUDParameters();

            try
            {
                if (trans == null)
                {
                    return OracleHelper.ExecuteNonQuery(oracelProvider.DBConnectionString, CommandType.Text, sql, oraclePams);
                }
                else
                {
                    oraclelTrans = trans.TransObject as OracleTransaction;

                    if (oraclelTrans == null)
                    {
                        throw new Exception("转换oracle事务错误");
                    }

                    return OracleHelper.ExecuteNonQuery(oraclelTrans, CommandType.Text, sql, oraclePams);
                }
            }
            catch (Exception ex)
            {
                throw new DataAccessException("插入数据表异常", tableName, ex, sql, oraclePams);
            }
            finally
            {
                Dispose();
            }

        }

        public int BulkToDB(DataTable dt, string targetTable)
        {
            throw new NotImplementedException("NoClientDataAccess不支持批量导入数量");
        }

        /// <summary>
        /// 批量插入数据
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="targetTable"></param>
        /// <param name="attr"></param>
        /// <returns></returns>
        public int BulkToDB(DataTable dt, string targetTable, List<DataCopyAttribute> attr)
        {
            // Uses the provider's connection string outside any transaction, and neither reads nor
            // clears the collected columns.
            return OracleHelper.BatchInsert(oracelProvider.DBConnectionString, dt, targetTable, attr);
        }

        public void Dispose()
        {
            columns.Clear();
            where.Clear();
            _mergeUpdateColumns.Clear();
            // The merge lists are cleared too, so the next Execute on this instance is a plain
            // INSERT unless they are set again.
            _mergeWhereColumns.Clear();
            tableName = string.Empty;
        }
    }
}
