// Stand-in for Microsoft SQL Server Compact 4.0 (System.Data.SqlServerCe.SqlCeProviderFactory).
// Hands out the stand-in's connections and commands, which keep the data in a SQLite file.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using Mono.Data.Sqlite;

    public sealed class SqlCeProviderFactory : DbProviderFactory, IServiceProvider
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection() { return new SqlCeConnection(); }

        public override DbCommand CreateCommand() { return new SqlCeCommand(); }

        public override DbParameter CreateParameter() { return new SqliteParameter(); }

        /// <summary>Lets Entity Framework find the provider services from the factory.</summary>
        public object GetService(Type serviceType)
        {
            return serviceType == typeof(System.Data.Entity.Core.Common.DbProviderServices) ? SqlCeProviderServices.Instance : null;
        }
    }
}
