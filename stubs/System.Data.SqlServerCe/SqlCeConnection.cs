// Stand-in for Microsoft SQL Server Compact 4.0 (System.Data.SqlServerCe.SqlCeConnection).
// Instead of the SQL CE engine it opens a SQLite file (the "Data Source" of the SQL CE style connection
// string) through Mono.Data.Sqlite, and offers SQL CE's INFORMATION_SCHEMA views as temporary views.
namespace System.Data.SqlServerCe
{
    using System.Collections.Generic;
    using System.Data.Common;
    using System.IO;
    using System.Transactions;
    using IsolationLevel = System.Data.IsolationLevel;
    using Mono.Data.Sqlite;

    /// <summary>
    /// Backs each open connection with a Mono.Data.Sqlite connection instead of the SQL Server
    /// Compact engine. Open and EnlistTransaction choose between a private SQLite connection and
    /// one shared by every connection to the same file within one System.Transactions transaction.
    /// Commands reach whichever is current through Inner, which opens a fresh private connection
    /// once that transaction has ended. The shared connection holds a single SQLite transaction,
    /// which is committed, rolled back or abandoned, and then disposed, when the
    /// System.Transactions transaction completes.
    /// </summary>
    public sealed class SqlCeConnection : DbConnection
    {
        private string connectionString = string.Empty;
        private SqliteConnection own;          // used outside a System.Transactions transaction
        private EnlistedConnection enlisted;   // shared by every connection to the file inside one transaction
        private ConnectionState state = ConnectionState.Closed;

        static SqlCeConnection()
        {
            SqlCeFunctions.Register();
        }

        public SqlCeConnection() { }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value ?? string.Empty; }
        }

        public override string Database { get { return string.Empty; } }

        public override string DataSource { get { return GetFilePath(connectionString); } }

        public override string ServerVersion { get { return "4.0.8876.1"; } }

        public override ConnectionState State { get { return state; } }

        protected override DbProviderFactory DbProviderFactory { get { return SqlCeProviderFactory.Instance; } }

        /// <summary>The SQLite connection that commands of this connection run on.</summary>
        internal SqliteConnection Inner
        {
            get
            {
                if (state != ConnectionState.Open)
                    throw new InvalidOperationException("The connection is not open.");
                if (enlisted != null && enlisted.Done)
                {
                    // The transaction ended while this connection stayed open: go on with a connection of its own.
                    enlisted = null;
                    own = OpenSqlite(DataSource);
                }
                return enlisted != null ? enlisted.Connection : own;
            }
        }

        internal bool IsEnlisted { get { return enlisted != null && !enlisted.Done; } }

        public override void Open()
        {
            if (state == ConnectionState.Open)
                throw new InvalidOperationException("The connection is already open.");
            var path = DataSource;
            // A missing file raises InvalidOperationException here, where SQL Server Compact
            // raises a SqlCeException.
            if (!File.Exists(path))
                throw new InvalidOperationException("The database file cannot be found. Check the path to the database. [ Data Source = " + path + " ]");
            if (Transaction.Current != null)
                enlisted = EnlistedConnection.Get(Transaction.Current, path);
            else
                own = OpenSqlite(path);
            SetState(ConnectionState.Open);
        }

        public override void Close()
        {
            if (own != null)
            {
                own.Dispose();
                own = null;
            }
            enlisted = null;
            if (state != ConnectionState.Closed)
                SetState(ConnectionState.Closed);
        }

        public override void EnlistTransaction(Transaction transaction)
        {
            if (transaction == null || (enlisted != null && !enlisted.Done && enlisted.Transaction.TransactionInformation.LocalIdentifier == transaction.TransactionInformation.LocalIdentifier))
                return;
            if (state != ConnectionState.Open)
                throw new InvalidOperationException("The connection is not open.");
            enlisted = EnlistedConnection.Get(transaction, DataSource);
            if (own != null)
            {
                own.Dispose();
                own = null;
            }
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // Inside a System.Transactions transaction the shared connection already has its own SQLite transaction.
            var inner = IsEnlisted ? null : Inner.BeginTransaction();
            // The isolation level is only stored and reported; the SQLite transaction is begun
            // without it, whereas SQL Server Compact applies the requested level. While enlisted,
            // the returned transaction wraps nothing, so its Commit and Rollback have no effect
            // and the work ends with the System.Transactions transaction.
            return new SqlCeTransaction(this, inner, isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        private void SetState(ConnectionState newState)
        {
            var old = state;
            state = newState;
            OnStateChange(new StateChangeEventArgs(old, newState));
        }

        /// <summary>
        /// The file path of a SQL CE style connection string ("Data Source = |DataDirectory|\EC.sdf"):
        /// |DataDirectory| expanded, backslashes turned into '/'.
        /// </summary>
        internal static string GetFilePath(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? string.Empty };
            object value;
            if (!builder.TryGetValue("Data Source", out value))
                throw new ArgumentException("The connection string has no Data Source.");
            var path = ((string)value).Trim();
            if (path.IndexOf("|DataDirectory|", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var dir = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory;
                path = path.Replace("|DataDirectory|", dir.TrimEnd('/', '\\') + "/");
            }
            path = path.Replace('\\', '/');
            while (path.Contains("//"))
                path = path.Replace("//", "/");
            return path;
        }

        private static SqliteConnection OpenSqlite(string path)
        {
            var connection = new SqliteConnection("Data Source=" + path + ";FailIfMissing=True;Enlist=False");
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                // SQL Server Compact enforces foreign keys; SQLite does only when asked, per connection.
                command.CommandText = "PRAGMA foreign_keys = ON;" + SqlCeSchema.InformationSchemaViews;
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>
        /// One SQLite connection and transaction per (System.Transactions transaction, file): SQLite allows one
        /// writer, so every SqlCeConnection enlisted in that transaction runs on it. Closed when the transaction ends.
        /// </summary>
        private sealed class EnlistedConnection : IEnlistmentNotification
        {
            private static readonly Dictionary<Tuple<string, string>, EnlistedConnection> All =
                new Dictionary<Tuple<string, string>, EnlistedConnection>();

            private readonly Tuple<string, string> key;
            private SqliteTransaction sqliteTransaction;

            private EnlistedConnection(Tuple<string, string> key, Transaction transaction, string path)
            {
                this.key = key;
                Transaction = transaction;
                Connection = OpenSqlite(path);
                sqliteTransaction = Connection.BeginTransaction();
            }

            public SqliteConnection Connection { get; private set; }

            public Transaction Transaction { get; private set; }

            public bool Done { get; private set; }

            public static EnlistedConnection Get(Transaction transaction, string path)
            {
                var key = Tuple.Create(transaction.TransactionInformation.LocalIdentifier, path);
                lock (All)
                {
                    EnlistedConnection shared;
                    if (!All.TryGetValue(key, out shared))
                    {
                        shared = new EnlistedConnection(key, transaction, path);
                        transaction.EnlistVolatile(shared, EnlistmentOptions.None);
                        All.Add(key, shared);
                    }
                    return shared;
                }
            }

            public void Prepare(PreparingEnlistment preparingEnlistment)
            {
                preparingEnlistment.Prepared();
            }

            public void Commit(Enlistment enlistment)
            {
                try { sqliteTransaction.Commit(); }
                finally { End(); }
                enlistment.Done();
            }

            public void Rollback(Enlistment enlistment)
            {
                try { sqliteTransaction.Rollback(); }
                finally { End(); }
                enlistment.Done();
            }

            public void InDoubt(Enlistment enlistment)
            {
                End();
                enlistment.Done();
            }

            private void End()
            {
                lock (All)
                    All.Remove(key);
                Done = true;
                Connection.Dispose();
            }
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection connection;
        private readonly SqliteTransaction inner;
        private readonly IsolationLevel isolationLevel;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner, IsolationLevel isolationLevel)
        {
            this.connection = connection;
            this.inner = inner;
            this.isolationLevel = isolationLevel;
        }

        public override IsolationLevel IsolationLevel { get { return isolationLevel; } }

        protected override DbConnection DbConnection { get { return connection; } }

        public override void Commit()
        {
            if (inner != null)
                inner.Commit();
        }

        public override void Rollback()
        {
            if (inner != null)
                inner.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && inner != null)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
