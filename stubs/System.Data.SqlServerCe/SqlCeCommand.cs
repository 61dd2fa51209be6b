// Stand-in for Microsoft SQL Server Compact 4.0 (System.Data.SqlServerCe.SqlCeCommand).
// Runs the command on SQLite through Mono.Data.Sqlite; SQL CE idioms that SQLite lacks are rewritten
// first (INFORMATION_SCHEMA views, CONVERT(type, x), last_rows_affected()), and the stand-in's own
// table-rebuild statements from migrations are carried out here against the live schema.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using System.Text.RegularExpressions;
    using Mono.Data.Sqlite;

    public sealed class SqlCeCommand : DbCommand
    {
        private readonly SqliteCommand inner = new SqliteCommand();
        private SqlCeConnection connection;
        private DbTransaction transaction;

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (SqlCeConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set { transaction = value; }
        }

        public override void Cancel() { inner.Cancel(); }

        public override void Prepare() { }

        protected override DbParameter CreateDbParameter() { return inner.CreateParameter(); }

        public override int ExecuteNonQuery()
        {
            var sqlite = Bind();
            if (SqlCeSchema.IsRebuild(CommandText))
                return SqlCeSchema.Rebuild(sqlite, CommandText);
            return inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            Bind();
            return inner.ExecuteScalar();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            Bind();
            return inner.ExecuteReader(behavior & ~CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Hands the current SQLite connection to the inner command only now (Mono's SqliteCommand refuses a null
        /// Transaction; SQLite transactions belong to the connection, so none is handed over).
        /// </summary>
        private SqliteConnection Bind()
        {
            if (connection == null)
                throw new InvalidOperationException("The command has no connection.");
            var sqlite = connection.Inner;
            if (inner.Connection != sqlite)
                inner.Connection = sqlite;
            inner.CommandText = Rewrite(CommandText);
            return sqlite;
        }

        private static readonly Regex InformationSchema = new Regex(@"\bINFORMATION_SCHEMA\s*\.\s*", RegexOptions.IgnoreCase);
        private static readonly Regex Convert = new Regex(@"\bCONVERT\s*\(\s*([A-Za-z]\w*)\s*,", RegexOptions.IgnoreCase);
        private static readonly Regex LastRowsAffected = new Regex(@"\blast_rows_affected\s*\(\s*\)", RegexOptions.IgnoreCase);

        /// <summary>Turns the SQL CE idioms that callers use into SQL that SQLite understands.</summary>
        internal static string Rewrite(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return sql;
            sql = InformationSchema.Replace(sql, "INFORMATION_SCHEMA_");
            sql = Convert.Replace(sql, "CONVERT('$1',");
            sql = LastRowsAffected.Replace(sql, "changes()");
            return sql;
        }
    }
}
