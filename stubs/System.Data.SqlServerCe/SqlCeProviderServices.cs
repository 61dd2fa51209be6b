// Stand-in for Microsoft SQL Server Compact 4.0's Entity Framework 6 provider
// (System.Data.SqlServerCe.SqlCeProviderServices, invariant name System.Data.SqlServerCe.4.0).
// SQL text, manifest and types come from System.Data.SQLite.EF6 (used only to generate SQL); every command
// runs as a SqlCeCommand on the stand-in's SQLite connection. Database create/exists/delete are file operations.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using System.Data.Entity.Core.Common;
    using System.Data.Entity.Core.Common.CommandTrees;
    using System.Data.Entity.Core.Metadata.Edm;
    using System.Data.Entity.Infrastructure.DependencyResolution;
    using System.Data.Entity.Migrations.Sql;
    using System.Data.SQLite.EF6;
    using System.IO;

    public sealed class SqlCeProviderServices : DbProviderServices
    {
        public const string ProviderInvariantName = "System.Data.SqlServerCe.4.0";

        public static readonly SqlCeProviderServices Instance = new SqlCeProviderServices();

        // SQLite's manifest reads its options from a connection-string-like token: dates as ISO 8601 text.
        private const string SqliteManifestToken = "DateTimeFormat=ISO8601;DateTimeKind=Unspecified";

        private static readonly DbProviderServices Sqlite =
            (DbProviderServices)((IServiceProvider)SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));

        private static readonly Lazy<DbProviderManifest> Manifest =
            new Lazy<DbProviderManifest>(() => new SqlCeProviderManifest(Sqlite.GetProviderManifest(SqliteManifestToken)));

        private SqlCeProviderServices()
        {
            AddDependencyResolver(new SingletonDependencyResolver<Func<MigrationSqlGenerator>>(
                () => new SqlCeMigrationSqlGenerator(), ProviderInvariantName));
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return "4.0";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return Manifest.Value;
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            // SQLite's SQL generator needs its own manifest.
            return new CommandDefinition(Sqlite.CreateCommandDefinition(Sqlite.GetProviderManifest(SqliteManifestToken), commandTree));
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            return File.Exists(SqlCeConnection.GetFilePath(connection.ConnectionString));
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            // Tables come from migrations; the database itself is just the file.
            new SqlCeEngine(connection.ConnectionString).CreateDatabase();
        }

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            File.Delete(SqlCeConnection.GetFilePath(connection.ConnectionString));
        }

        /// <summary>Generated SQL text (SQLite dialect) and parameters for a command tree, used by the migration generator.</summary>
        internal static DbCommand CreateSqliteCommand(DbCommandTree commandTree)
        {
            var manifest = Sqlite.GetProviderManifest(SqliteManifestToken);
            return Sqlite.CreateCommandDefinition(manifest, commandTree).CreateCommand();
        }

        /// <summary>Copies each command that System.Data.SQLite.EF6 prepares into a SqlCeCommand.</summary>
        private sealed class CommandDefinition : DbCommandDefinition
        {
            private readonly DbCommandDefinition sqlite;

            public CommandDefinition(DbCommandDefinition sqlite)
            {
                this.sqlite = sqlite;
            }

            public override DbCommand CreateCommand()
            {
                var source = sqlite.CreateCommand();
                var command = new SqlCeCommand { CommandText = source.CommandText };
                if (source.CommandTimeout > 0)
                    command.CommandTimeout = source.CommandTimeout;
                foreach (DbParameter p in source.Parameters)
                {
                    var copy = command.CreateParameter();
                    copy.ParameterName = p.ParameterName;
                    copy.DbType = p.DbType;
                    copy.Direction = p.Direction;
                    copy.IsNullable = p.IsNullable;
                    copy.Size = p.Size;
                    copy.SourceColumn = p.SourceColumn;
                    copy.Value = p.Value;
                    command.Parameters.Add(copy);
                }
                return command;
            }
        }
    }
}
