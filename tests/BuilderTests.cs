/*
 * Drives each builder that the provider exposes against an Oracle address where nothing listens,
 * so every call that reaches the driver fails and the test reads the generated SQL and bound
 * parameters out of the exception message. Builders come from Host, which finds each type by the
 * provider's namespace plus a class name and constructs it with the connection string. Builder
 * instances are reused within some tests to show that state from one query does not leak into the
 * next. Calls that fail before any SQL exists surface the raw OracleException rather than a
 * DataAccessException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using QWPlatform.DataIntface;
using QWPlatform.DataIntface.Builders;
using QWPlatform.DataIntface.Database;
using QWPlatform.OraNoClientDataAccess.Provider;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.CustomException;
using Xunit;

namespace QWPlatform.OraNoClientDataAccess.Tests
{
    /// <summary>
    /// One test for each kind of call through the builders as the host creates them; a call that
    /// reaches the database fails to connect and its DataAccessException carries the SQL and
    /// parameters.
    /// </summary>
    public class BuilderTests
    {
        [Fact]
        public void ProviderChecksConnectionStringAndNamesTheBuilders()
        {
            OracleProvider provider = new OracleProvider();
            // The getter throws before any connection string is set, and Assert.Throws<Exception>
            // requires the thrown type to be exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => provider.DBConnectionString);
            Assert.Throws<Exception>(() => provider.DBConnectionString = "");
            // DatabaseConnection is the other way to set the string; after it, the loop checks
            // that every class name Host relies on resolves under GetDALAssemblyNameSpace.
            provider.DatabaseConnection(Host.ConnectionString);
            foreach (string name in new[] { "SelectBuilder", "SqlBuilder", "InsertBuilder", "UpdateBuilder", "DeleteBuilder", "ProcedureBuilder", "DataBaseBuilder" })
            {
                Assert.NotNull(typeof(OracleProvider).Assembly.GetType(provider.GetDALAssemblyNameSpace() + "." + name));
            }
        }

        [Fact]
        public void SelectSendsConditionsOrderAndParameters()
        {
            DataAccessException e = Assert.Throws<DataAccessException>(() => Host.Create<ISelectBuilder>("SelectBuilder")
                .From("T").Columns("ID", "NAME").Where("ID", 1).OrWhere("NAME", "a").OrderBy("NAME").Select());
            // The fragment keeps two spaces before WHERE, so a change in how the builder joins
            // clauses breaks this match.
            Assert.Contains("SELECT ID,NAME FROM T  WHERE ID=:ID OR NAME=:NAME ORDER BY NAME", e.Message);
            // Parameters appear in the order the conditions were added: Where("ID") first, then
            // OrWhere("NAME").
            Assert.Contains(":ID=1, :NAME=a", e.Message);

            e = Assert.Throws<DataAccessException>(() => Host.Create<ISelectBuilder>("SelectBuilder").From("T").Columns("ID").Paging(2, 10).Select(out int total));
            // With Select(out total) the count query is the one that reaches the driver and fails,
            // so its SQL is what the message carries.
            Assert.Contains("Select count(1) as 总行 From(", e.Message);
            e = Assert.Throws<DataAccessException>(() => Host.Create<ISelectBuilder>("SelectBuilder").From("T").Columns("COUNT(1)").Select<int>());
            Assert.Contains("SELECT COUNT(1) FROM T", e.Message);
            e = Assert.Throws<DataAccessException>(() => Host.Create<ISelectBuilder>("SelectBuilder").From("T").Columns("ID").Where("ID", 1).Exists());
            Assert.Contains(":ID=1", e.Message);
            e = Assert.Throws<DataAccessException>(() => Host.Create<ISelectBuilder>("SelectBuilder").From("T").Columns("ID").DataReader());
            Assert.Contains("SELECT ID FROM T", e.Message);
        }

        [Fact]
        public void SelectPagesTheOrderedGroupedQueryAndCountsItUnordered()
        {
            DataAccessException e = Assert.Throws<DataAccessException>(() => Host.Create<ISelectBuilder>("SelectBuilder")
                .From("T").Columns("NAME", "COUNT(1)").Where("ID", 1).OrWhere("NAME", "a").GroupBy("NAME").OrderBy("NAME").Paging(2, 10).Select());
            // Page 2 with size 10 gives an upper bound of 2 × 10 = 20 on ROWNUM and a lower bound
            // of (2 − 1) × 10 = 10 on rowno. The grouped and ordered query sits whole inside the
            // innermost parentheses.
            Assert.Contains("SELECT * FROM (SELECT /*+ first_rows +*/ ROWNUM AS rowno, tab.* FROM (/*自动生成查询SQL*/ SELECT NAME,COUNT(1) FROM T  WHERE ID=:ID OR NAME=:NAME GROUP BY NAME ORDER BY NAME) tab WHERE ROWNUM <=20) table_alias WHERE table_alias.rowno >10", e.Message);

            e = Assert.Throws<DataAccessException>(() => Host.Create<ISelectBuilder>("SelectBuilder")
                .From("T").Columns("*").OrderBy("NAME").Paging(1, 10).Select(out int total));
            // The count wraps the query without its ORDER BY even though OrderBy("NAME") was set,
            // so only the row set is counted.
            Assert.Contains("Select count(1) as 总行 From(/*自动生成查询SQL*/ SELECT * FROM T )", e.Message);
        }

        [Fact]
        public void SelectBuilderStartsEachQueryAfresh()
        {
            ISelectBuilder select = Host.Create<ISelectBuilder>("SelectBuilder");
            Assert.Throws<DataAccessException>(() => select.From("A").Columns("ID").Where("ID", 1).Select());
            // The same builder runs a second query, and the assertions show only table B and ID=2
            // survive from the calls made since the first Select.
            DataAccessException e = Assert.Throws<DataAccessException>(() => select.From("B").Columns("ID").Where("ID", 2).Select());
            Assert.Contains("SELECT ID FROM B  WHERE ID=:ID ", e.Message);
            // The opening parenthesis after the value checks that :ID=2 is the first entry in the
            // list, so the earlier :ID=1 was not carried over.
            Assert.Contains("Parameters: :ID=2 (", e.Message);
            // A paged total query runs between the plain ones to show that paging state also
            // resets before the next Select.
            Assert.Throws<DataAccessException>(() => select.From("A").Columns("ID").Paging(1, 10).Select(out int total));
            e = Assert.Throws<DataAccessException>(() => select.From("B").Columns("ID").Select());
            Assert.Contains("SELECT ID FROM B ", e.Message);
        }

        [Fact]
        public void SelectRefusesRepeatedColumnsAndOrConditions()
        {
            ISelectBuilder select = Host.Create<ISelectBuilder>("SelectBuilder");
            Assert.Throws<DataColumnException>(() => select.Columns("ID").Columns("ID"));
            Assert.Throws<DataColumnException>(() => select.Columns("NAME", "ID"));
            // Raw OR conditions are compared as whole text, so the same condition string given
            // twice is refused.
            Assert.Throws<DataColumnException>(() => select.OrWhere("A=1").OrWhere("A=1"));
        }

        [Fact]
        public void SqlBuilderPagesWithOptimizerAndTotal()
        {
            DataAccessException e = Assert.Throws<DataAccessException>(() => Host.Create<ISqlBuilder>("SqlBuilder")
                .SqlText("select * from T where ID=:ID").Parameters("ID", 1).OracleOptimizer("/*+ first_rows */").Paging(2, 10).Select(out int total));
            // Here the caller's hint is used in place of the default one. Page 2 of 10 again gives
            // Rownum <= 20 and Rowno > 10, and the page SQL is in the outer message while the
            // count SQL is in the inner exception.
            Assert.Contains("Select /*+ first_rows */ Rownum As Rowno, Tab.* From (select * from T where ID=:ID) Tab Where Rownum <= 20) page1 Where page1.Rowno > 10", e.Message);
            Assert.Contains("Select count(1) as 总行 From(select * from T where ID=:ID)", e.InnerException.Message);

            IDataParameter[] parameters = { new OracleParameter(":ID", 1), new OracleParameter(":NAME", "a") };
            e = Assert.Throws<DataAccessException>(() => Host.Create<ISqlBuilder>("SqlBuilder").SqlText("update T set NAME=:NAME where ID=:ID").Parameters(parameters).Execute());
            Assert.Contains("update T set NAME=:NAME where ID=:ID", e.Message);
            Assert.Contains(":ID=1, :NAME=a", e.Message);
            // Adding the same OracleParameter object twice raises ArgumentException, unlike a
            // repeated name passed by value.
            Assert.Throws<ArgumentException>(() => Host.Create<ISqlBuilder>("SqlBuilder").Parameters(parameters[0]).Parameters(parameters[0]));

            e = Assert.Throws<DataAccessException>(() => Host.Create<ISqlBuilder>("SqlBuilder").SqlText("select count(1) from T").Select<int>());
            Assert.Contains("select count(1) from T", e.Message);
            e = Assert.Throws<DataAccessException>(() => Host.Create<ISqlBuilder>("SqlBuilder").SqlText("select 1 from T").Exists());
            Assert.Contains("select 1 from T", e.Message);
            e = Assert.Throws<DataAccessException>(() => Host.Create<ISqlBuilder>("SqlBuilder").SqlText("select ID from T").DataReader());
            Assert.Contains("select ID from T", e.Message);
        }

        [Fact]
        public void SqlParametersKeepTheFirstValueOfARepeatedName()
        {
            // A repeated name passed as name and value does not throw; the second value 2 is
            // dropped and only :id=1 is bound.
            DataAccessException e = Assert.Throws<DataAccessException>(() => Host.Create<ISqlBuilder>("SqlBuilder")
                .SqlText("delete from T where ID=:id").Parameters("id", 1).Parameters("id", 2).Execute());
            Assert.Contains("Parameters: :id=1 ", e.Message);
        }

        [Fact]
        public void InsertAndMergeBindEachColumn()
        {
            DataAccessException e = Assert.Throws<DataAccessException>(() => Host.Create<IInsertBuilder>("InsertBuilder")
                .Insert("T").Column("ID", 1).Column("NAME", "a").Execute());
            Assert.Contains("INSERT INTO T(ID,NAME) VALUES(:ID,:NAME)", e.Message);
            Assert.Contains("ID=1, NAME=a", e.Message);

            e = Assert.Throws<DataAccessException>(() => Host.Create<IInsertBuilder>("InsertBuilder")
                .Insert("T").Column("ID", 1).Column("NAME", "a").MergeOnColumn("ID").UpdateColumn("NAME").Execute());
            // The merge key becomes a one-row USING source from dual and the ON condition. Only
            // the UpdateColumn is set on a match, while the insert branch still lists every
            // column.
            Assert.Contains("MERGE INTO T T1 USING(SELECT :ID as ID FROM dual) T2 ON( T1.ID = T2.ID) WHEN MATCHED THEN     UPDATE SET NAME=:NAME WHEN NOT MATCHED THEN   /*自动生成插入数据表SQL*/ INSERT (ID,NAME) VALUES(:ID,:NAME)", e.Message);

            DataTable table = new DataTable();
            table.Columns.Add("C_ID", typeof(int));
            table.Rows.Add(1);
            // The table's C_ID column is paired with ID in T. The bulk copy reports the driver's
            // OracleException unwrapped.
            Assert.Throws<OracleException>(() => Host.Create<IInsertBuilder>("InsertBuilder").BulkToDB(table, "T", new List<DataCopyAttribute> { new DataCopyAttribute("C_ID", "ID") }));
        }

        [Fact]
        public void MergeKeyCannotBeAnUpdateColumn()
        {
            // The key and an update column may not be the same column, whichever of the two calls
            // comes first.
            Assert.Throws<ArgsException>(() => Host.Create<IInsertBuilder>("InsertBuilder").Column("ID", 1).MergeOnColumn("ID").UpdateColumn("ID"));
            Assert.Throws<ArgsException>(() => Host.Create<IInsertBuilder>("InsertBuilder").Column("ID", 1).UpdateColumn("ID").MergeOnColumn("ID"));
        }

        [Fact]
        public void UpdateBindsTheOldValueOfASetColumnApart()
        {
            DataAccessException e = Assert.Throws<DataAccessException>(() => Host.Create<IUpdateBuilder>("UpdateBuilder")
                .Update("T").Column("NAME", "b").Where("NAME", "a").Where("ID", 1).Execute());
            // NAME is already bound by SET, so the WHERE condition on NAME gets the distinct name
            // :NAME_1 to keep the old value apart from the new one.
            Assert.Contains("UPDATE T SET NAME = :NAME WHERE NAME = :NAME_1 AND ID = :ID", e.Message);
            Assert.Contains("NAME=b, :NAME_1=a, :ID=1", e.Message);
        }

        [Fact]
        public void UpdateWithoutWhereIsRefused()
        {
            // No exception is thrown even though nothing listens, so an update with no WHERE
            // returns 0 before it reaches the database.
            Assert.Equal(0, Host.Create<IUpdateBuilder>("UpdateBuilder").Update("T").Column("NAME", "b").Execute());
        }

        [Fact]
        public void DeleteSendsItsConditions()
        {
            DataAccessException e = Assert.Throws<DataAccessException>(() => Host.Create<IDeleteBulider>("DeleteBuilder").Delete("T").Where("ID", 1).Execute());
            Assert.Contains("DELETE FROM T WHERE ID = :ID", e.Message);
            Assert.Contains(":ID=1", e.Message);
        }

        [Fact]
        public void ProcedureSendsInAndOutParameters()
        {
            IProcedureBuilder procedure = Host.Create<IProcedureBuilder>("ProcedureBuilder");
            procedure.Procedure("P_DEMO").Paramter("p_in", 1).ParamterOut("p_out", DbType.Int32, 4).ParamterOut("p_cur");
            DataAccessException e = Assert.Throws<DataAccessException>(() => procedure.Execute());
            Assert.Contains("P_DEMO", e.Message);
            // Out parameters are listed with empty values because the call failed before anything
            // was returned.
            Assert.Contains("p_in=1, p_out=, p_cur=", e.Message);
            // Reading an out parameter that never received a value gives the type's default, 0 for
            // int.
            Assert.Equal(0, procedure.ParameterValue<int>("p_out"));
            // A null argument still lets the call reach the driver and fail with the procedure
            // name in the message.
            e = Assert.Throws<DataAccessException>(() => procedure.ExecuteDataReader(null));
            Assert.Contains("P_DEMO", e.Message);
        }

        [Fact]
        public void TransactionOpensOnTheDriverAndBuildersNeedABegunOne()
        {
            ITransaction trans = Host.CreateTransaction();
            // BeginTrans opens the connection through the driver and lets OracleException through
            // unwrapped.
            Assert.Throws<OracleException>(() => trans.BeginTrans());
            DataAccessException e = Assert.Throws<DataAccessException>(() => Host.Create<IDeleteBulider>("DeleteBuilder").Delete("T").Where("ID", 1).Execute(trans));
            // A builder handed a transaction whose begin failed refuses it with the message
            // matched here, not a connection error.
            Assert.Contains("转换oracle事务错误", e.Message);
            // Rollback after a failed begin does not throw and leaves TransID empty.
            trans.Rollback();
            Assert.Equal(string.Empty, trans.TransID);
        }

        [Fact]
        public void DatabaseMetadataReachesTheDriver()
        {
            IDataBaseBuilder database = Host.Create<IDataBaseBuilder>("DataBaseBuilder");
            // OpenDataBase reports the failed connection as false instead of throwing.
            Assert.False(database.OpenDataBase());
            DataAccessException e = Assert.Throws<DataAccessException>(() => database.GetColumnByTabName("T"));
            Assert.Contains("FROM   User_Tab_Columns", e.Message);
            // Column lookup wraps its failure with the SQL, while the table list and procedure
            // parameter lookups surface the driver's exception directly.
            Assert.Throws<OracleException>(() => database.GetALLTables());
            Assert.Throws<OracleException>(() => database.GetProcedureParameter("P_DEMO"));
        }

        [Fact]
        public void TableChangeRegistrationFailsWithoutTheDatabase()
        {
            IDataBaseBuilder database = Host.Create<IDataBaseBuilder>("DataBaseBuilder");
            OnTableChangeEventHandler handler = (sender, e) => { };
            database.OnTableChangeEvent += handler;
            // With a handler attached, both registering and unregistering report false when the
            // database cannot be reached.
            Assert.False(database.RegisterDependencyTable("T"));
            Assert.False(database.UnRegisterDependencyTable("T"));
            database.OnTableChangeEvent -= handler;
        }

        [Fact]
        public void ParameterCacheHandsOutClones()
        {
            OracleParameter[] cached = { new OracleParameter("p_in", OracleDbType.Int32) };
            // Parameter sets are stored under the connection string together with the procedure
            // name.
            OracleProviderParameterCache.CacheParameterSet(Host.ConnectionString, "P_CACHE", cached);
            OracleParameter[] copy = OracleProviderParameterCache.GetCachedParameterSet(Host.ConnectionString, "P_CACHE");
            copy[0].Value = 5;
            Assert.Equal("p_in", copy[0].ParameterName);
            // Setting a value on the returned copy leaves the array that was cached untouched, so
            // each lookup gets clones.
            Assert.Null(cached[0].Value);
            // A name that was never cached returns null rather than throwing.
            Assert.Null(OracleProviderParameterCache.GetCachedParameterSet(Host.ConnectionString, "P_OTHER"));
            // P_DEMO is not in the cache, so GetSpParameterSet goes to the driver to discover the
            // parameters and fails there.
            Assert.Throws<OracleException>(() => OracleProviderParameterCache.GetSpParameterSet(Host.ConnectionString, "P_DEMO", false));
        }
    }
}
