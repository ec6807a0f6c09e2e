using System;
using QWPlatform.DataIntface;
using QWPlatform.OraNoClientDataAccess.Provider;

namespace QWPlatform.OraNoClientDataAccess.Tests
{
    /// <summary>
    /// Does the host platform's part: creates the builders from the provider's namespace with a
    /// connection string that names an Oracle address on this machine where nothing listens.
    /// </summary>
    public static class Host
    {
        public const string ConnectionString = "User Id=u;Password=p;Data Source=127.0.0.1:1/none";

        public static T Create<T>(string className)
        {
            return CreateIn<T>(new OracleProvider().GetDALAssemblyNameSpace(), className);
        }

        public static ITransaction CreateTransaction()
        {
            return CreateIn<ITransaction>(new OracleProvider().GetDALAssemblyNameTransSpace(), "Transaction");
        }

        private static T CreateIn<T>(string nameSpace, string className)
        {
            OracleProvider provider = new OracleProvider();
            provider.DBConnectionString = ConnectionString;
            Type type = Array.Find(typeof(OracleProvider).Assembly.GetExportedTypes(), t => t.FullName == nameSpace + "." + className);
            return (T)Activator.CreateInstance(type, provider.DBConnectionString);
        }
    }
}
