using System.Data.Common;
using braratroNet.Common.Domain.DAL;
using Microsoft.Data.Sqlite;
using NHibernate.Driver;

namespace Quarimex.Pos.Contracts
{
    public class VendorSpecificFactory : IVendorSpecificFactory
    {
        private readonly IDbInitializer dbInitializer;

        public VendorSpecificFactory(SqliteDbInitializer dbInitializer)
        {
            this.dbInitializer = dbInitializer;
        }

        public IDbInitializer GetDbInitializer()
        {
            return dbInitializer;
        }
    }

    public class SqliteDbInitializer : IDbInitializer
    {
        private readonly ISessionManager sessionManager;

        public SqliteDbInitializer(ISessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
        }

        public void Initialize()
        {
            sessionManager.CallTransacted(session => session.CreateSQLQuery(
                "CREATE TABLE IF NOT EXISTS Orders(Id INTEGER PRIMARY KEY, Total NUMERIC);" +
                "CREATE TABLE IF NOT EXISTS SyncInfo(Login TEXT, MainServerHost TEXT, LastExchangeDate TEXT);").ExecuteUpdate());
        }
    }

    // NHibernate driver for Microsoft.Data.Sqlite.
    public class SqliteDriver : DriverBase
    {
        public override bool UseNamedPrefixInSql => true;
        public override bool UseNamedPrefixInParameter => true;
        public override string NamedPrefix => "@";

        public override DbConnection CreateConnection()
        {
            return new SqliteConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqliteCommand();
        }
    }
}
