// Stand-in for Microsoft SQL Server Compact 4.0: SQL functions that SQL CE has and SQLite lacks
// (CHARINDEX, CONVERT), registered with Mono.Data.Sqlite for every connection.
namespace System.Data.SqlServerCe
{
    using System.Globalization;
    using Mono.Data.Sqlite;

    internal static class SqlCeFunctions
    {
        public static void Register()
        {
            SqliteFunction.RegisterFunction(typeof(CharIndex));
            SqliteFunction.RegisterFunction(typeof(Convert));
        }

        /// <summary>CHARINDEX(find, text): 1-based position of find in text, 0 when absent.</summary>
        [SqliteFunction(Name = "CHARINDEX", Arguments = 2, FuncType = FunctionType.Scalar)]
        private sealed class CharIndex : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] == null || args[0] is DBNull || args[1] == null || args[1] is DBNull)
                    return DBNull.Value;
                var find = System.Convert.ToString(args[0], CultureInfo.InvariantCulture);
                var text = System.Convert.ToString(args[1], CultureInfo.InvariantCulture);
                return (long)(text.IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1);
            }
        }

        /// <summary>
        /// CONVERT('type', value) (the command rewrite quotes the type), for V2's datetime and nvarchar conversions:
        /// dates are stored as ISO 8601 text, so a date passes through and any other value becomes text.
        /// </summary>
        [SqliteFunction(Name = "CONVERT", Arguments = 2, FuncType = FunctionType.Scalar)]
        private sealed class Convert : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                var value = args[1];
                if (value == null || value is DBNull)
                    return DBNull.Value;
                var type = System.Convert.ToString(args[0], CultureInfo.InvariantCulture).ToLowerInvariant();
                if (type == "datetime" && value is string)
                    return DateTime.Parse((string)value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
                return type == "datetime" ? value : System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
