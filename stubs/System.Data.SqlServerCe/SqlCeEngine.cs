// Stand-in for Microsoft SQL Server Compact 4.0 (System.Data.SqlServerCe.SqlCeEngine).
// Instead of a .sdf database it creates an empty SQLite file at the path the connection string names.
namespace System.Data.SqlServerCe
{
    using System.IO;

    public class SqlCeEngine : IDisposable
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>Creates the empty database file; fails when the file already exists, like SQL CE.</summary>
        public void CreateDatabase()
        {
            var path = SqlCeConnection.GetFilePath(connectionString);
            if (File.Exists(path))
                throw new InvalidOperationException("The database file already exists: " + path);
            using (File.Create(path)) { }
        }

        public void Dispose() { }
    }
}
