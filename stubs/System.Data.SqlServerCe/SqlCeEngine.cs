// Stand-in for Microsoft SQL Server Compact 4.0 (System.Data.SqlServerCe.SqlCeEngine).
// Instead of a .sdf database it creates an empty SQLite file at the path the connection string names.
namespace System.Data.SqlServerCe
{
    using System.IO;

    public class SqlCeEngine
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>Creates the empty database file (every caller checks first that there is none).</summary>
        public void CreateDatabase()
        {
            using (File.Create(SqlCeConnection.GetFilePath(connectionString))) { }
        }
    }
}
