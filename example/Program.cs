// The host's part: sets the connection string on the provider, creates the builders and the
// transaction by reflection from the namespaces it names, and runs one step for each kind of call.
using Oracle.ManagedDataAccess.Types;
using QWPlatform.DataIntface;
using QWPlatform.DataIntface.Builders;
using QWPlatform.OraNoClientDataAccess.Provider;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

// With no connection string the program prints usage and exits with code 1 before touching any
// database.
if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- \"<Oracle connection string>\"");
    return 1;
}

OracleProvider provider = new OracleProvider();
provider.DBConnectionString = args[0];
// Joins the namespace and class name into a type name in the QWPlatform.OraNoClientDataAccess
// assembly and constructs it with the connection string as its one argument. Because throwOnError
// is true, an unknown type throws at once instead of giving null. The cast throws if the class
// does not implement T.
T Create<T>(string nameSpace, string className) =>
    (T)Activator.CreateInstance(Type.GetType(nameSpace + "." + className + ", QWPlatform.OraNoClientDataAccess", true), provider.DBConnectionString);
ISelectBuilder select = Create<ISelectBuilder>(provider.GetDALAssemblyNameSpace(), "SelectBuilder");
ISqlBuilder sql = Create<ISqlBuilder>(provider.GetDALAssemblyNameSpace(), "SqlBuilder");
IInsertBuilder insert = Create<IInsertBuilder>(provider.GetDALAssemblyNameSpace(), "InsertBuilder");
IUpdateBuilder update = Create<IUpdateBuilder>(provider.GetDALAssemblyNameSpace(), "UpdateBuilder");
IDeleteBulider delete = Create<IDeleteBulider>(provider.GetDALAssemblyNameSpace(), "DeleteBuilder");
IProcedureBuilder procedure = Create<IProcedureBuilder>(provider.GetDALAssemblyNameSpace(), "ProcedureBuilder");
IDataBaseBuilder database = Create<IDataBaseBuilder>(provider.GetDALAssemblyNameSpace(), "DataBaseBuilder");
// The transaction class lives in a separate namespace, which comes from
// GetDALAssemblyNameTransSpace rather than GetDALAssemblyNameSpace.
ITransaction trans = Create<ITransaction>(provider.GetDALAssemblyNameTransSpace(), "Transaction");

// Step catches every exception, so a failed step clears this flag and the later steps still run.
// Steps run in order and rely on earlier ones; most of them need the table created below.
bool allSucceeded = true;
void Step(string name, Func<object> run)
{
    try
    {
        Console.WriteLine($"{name}: {run()}");
    }
    catch (Exception e)
    {
        allSucceeded = false;
        Console.WriteLine($"{name} failed: {e.Message}");
    }
}
// Returns the affected-row count from Execute, so the three-row step below sums to 3 when each
// insert adds one row.
int Insert(int id, string name) => insert.Insert("QW_DEMO").Column("ID", id).Column("NAME", name).Execute();
// Receives the total row count from both paging steps, which share it through out.
int total = 0;

// The throw expression turns a false result into a failed step.
Step("OpenDataBase", () => database.OpenDataBase() ? "opened" : throw new Exception("the database did not open"));
Step("GetDateTime", () => database.GetDateTime);
Step("create table", () => sql.SqlText("CREATE TABLE QW_DEMO (ID NUMBER PRIMARY KEY, NAME VARCHAR2(50))").Execute());
// The procedure returns both a count and a ref cursor of the rows whose NAME equals P_NAME. The
// two procedure steps further down call it with "merged".
Step("create procedure", () => sql.SqlText("CREATE OR REPLACE PROCEDURE QW_DEMO_PROC(P_NAME IN VARCHAR2, P_COUNT OUT NUMBER, P_ROWS OUT SYS_REFCURSOR) AS " +
    "BEGIN SELECT COUNT(1) INTO P_COUNT FROM QW_DEMO WHERE NAME = P_NAME; OPEN P_ROWS FOR SELECT ID, NAME FROM QW_DEMO WHERE NAME = P_NAME; END;").Execute());
Step("insert three rows", () => Insert(1, "one") + Insert(2, "two") + Insert(3, "three"));
// ID 1 already exists, so merging on ID should update its NAME. The next step uses ID 4, which is
// absent, so it should insert a row.
Step("merge updates ID 1", () => insert.Insert("QW_DEMO").Column("ID", 1).Column("NAME", "merged").MergeOnColumn("ID").UpdateColumn("NAME").Execute());
Step("merge inserts ID 4", () => insert.Insert("QW_DEMO").Column("ID", 4).Column("NAME", "merged").MergeOnColumn("ID").UpdateColumn("NAME").Execute());
Step("BulkToDB two rows", () =>
{
    DataTable rows = new DataTable();
    // The DataTable column names differ from the table's columns, so the DataCopyAttribute list
    // maps C_ID to ID and C_NAME to NAME.
    rows.Columns.Add("C_ID", typeof(int));
    rows.Columns.Add("C_NAME", typeof(string));
    rows.Rows.Add(5, "bulk");
    rows.Rows.Add(6, "bulk");
    return insert.BulkToDB(rows, "QW_DEMO", new List<DataCopyAttribute> { new DataCopyAttribute("C_ID", "ID"), new DataCopyAttribute("C_NAME", "NAME") });
});
Step("update ID 2", () => update.Update("QW_DEMO").Column("NAME", "updated").Where("ID", 2).Execute());
Step("Select<int> count", () => select.From("QW_DEMO").Columns("COUNT(1)").Select<int>());
Step("Exists ID 1", () => select.From("QW_DEMO").Columns("ID").Where("ID", 1).Exists());
Step("select page 2 of 2 rows, ordered", () => select.From("QW_DEMO").Columns("ID", "NAME").OrderBy("ID").Paging(2, 2).Select(out total).Rows.Count + " rows of " + total);
Step("SqlBuilder page with ID > 1", () => sql.SqlText("SELECT ID, NAME FROM QW_DEMO WHERE ID > :ID ORDER BY ID").Parameters("ID", 1).Paging(1, 2).Select(out total).Rows.Count + " rows of " + total);
Step("SqlBuilder reader", () =>
{
    // The using block disposes the reader even when Read throws.
    using (IDataReader reader = sql.SqlText("SELECT NAME FROM QW_DEMO WHERE ID = :ID").Parameters("ID", 1).DataReader())
    {
        return reader.Read() ? reader.GetString(0) : "no row";
    }
});
Step("procedure Execute", () =>
{
    // ParamterOut("P_ROWS") takes the default isRefCursor = true. P_COUNT is declared Decimal with
    // size 22, and its value is read only after Execute has run.
    procedure.Procedure("QW_DEMO_PROC").Paramter("P_NAME", "merged").ParamterOut("P_COUNT", DbType.Decimal, 22).ParamterOut("P_ROWS").Execute();
    return procedure.ParameterValue<decimal>("P_COUNT");
});
Step("procedure ExecuteDataReader", () =>
{
    // The IDbConnection returned here is ignored. The ref cursor can only be read while its
    // connection is open, so procedure.Dispose() is called only after the reader loop.
    procedure.Procedure("QW_DEMO_PROC").Paramter("P_NAME", "merged").ParamterOut("P_COUNT", DbType.Decimal, 22).ParamterOut("P_ROWS").ExecuteDataReader(null);
    string ids = "";
    using (IDataReader reader = procedure.ParameterValue<OracleRefCursor>("P_ROWS").GetDataReader())
    {
        while (reader.Read())
        {
            ids += reader["ID"] + " ";
        }
    }
    procedure.Dispose();
    return "IDs " + ids;
});
Step("transaction", () =>
{
    trans.BeginTrans();
    insert.Insert("QW_DEMO").Column("ID", 7).Column("NAME", "kept").Execute(trans);
    trans.SavePoint("BEFORE_8");
    insert.Insert("QW_DEMO").Column("ID", 8).Column("NAME", "rolled back").Execute(trans);
    // Rolling back to BEFORE_8 undoes only the ID 8 insert. Passing false for isDispose keeps the
    // transaction alive for CommitTrans.
    trans.Rollback("BEFORE_8", false);
    trans.CommitTrans();
    // Both Exists calls run after the commit and outside the transaction. If every step worked,
    // this gives "ID 7 True, ID 8 False".
    return "ID 7 " + select.From("QW_DEMO").Columns("ID").Where("ID", 7).Exists() + ", ID 8 " + select.From("QW_DEMO").Columns("ID").Where("ID", 8).Exists();
});
Step("tables, views, procedures", () => database.GetALLTables().Rows.Count + ", " + database.GetAllViews().Rows.Count + ", " + database.GetAllProcs().Rows.Count);
Step("package procedures, packages", () => database.GetAllProcsIncodePackage().Count + ", " + database.GetPackages().Rows.Count);
Step("QW_DEMO columns", () => database.GetColumnByTabName("QW_DEMO").Rows.Count);
Step("QW_DEMO_PROC parameters", () => database.GetProcedureParameter("QW_DEMO_PROC").Length);
Step("table-change notification", () =>
{
    string changed = "no event";
    // The handler is attached before registering, so an event raised by the update below is not
    // missed.
    database.OnTableChangeEvent += (sender, e) => changed = e.TableName + " " + e.DoType;
    if (!database.RegisterDependencyTable("QW_DEMO"))
    {
        throw new Exception("RegisterDependencyTable failed");
    }
    update.Update("QW_DEMO").Column("NAME", "changed").Where("ID", 3).Execute();
    // Change notifications arrive asynchronously, so the step waits three seconds. If nothing
    // arrives in that time, the result reads "no event".
    Thread.Sleep(3000);
    return changed + ", unregistered " + database.UnRegisterDependencyTable("QW_DEMO");
});
Step("delete rows", () =>
{
    int deleted = 0;
    // IDs 1 to 7 cover every row left. ID 8 was rolled back, so 7 is the expected sum.
    for (int id = 1; id <= 7; id++)
    {
        deleted += delete.Delete("QW_DEMO").Where("ID", id).Execute();
    }
    return deleted;
});
Step("drop procedure and table", () => sql.SqlText("DROP PROCEDURE QW_DEMO_PROC").Execute() + sql.SqlText("DROP TABLE QW_DEMO").Execute());
// The process exit code is 0 only if no step threw.
return allSucceeded ? 0 : 1;
