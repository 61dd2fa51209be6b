// Stand-in for Microsoft SQL Server Compact 4.0: SQL functions that SQL CE has and SQLite lacks
// (CHARINDEX, REVERSE, CONVERT), registered with Mono.Data.Sqlite for every connection.
namespace System.Data.SqlServerCe
{
    using System.Globalization;
    using Mono.Data.Sqlite;

    internal static class SqlCeFunctions
    {
        public static void Register()
        {
            SqliteFunction.RegisterFunction(typeof(CharIndex));
            SqliteFunction.RegisterFunction(typeof(Reverse));
            SqliteFunction.RegisterFunction(typeof(Convert));
        }

        /// <summary>CHARINDEX(find, text[, start]): 1-based position of find in text, 0 when absent.</summary>
        [SqliteFunction(Name = "CHARINDEX", Arguments = -1, FuncType = FunctionType.Scalar)]
        private sealed class CharIndex : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args.Length < 2 || args[0] == null || args[0] is DBNull || args[1] == null || args[1] is DBNull)
                    return DBNull.Value;
                var find = System.Convert.ToString(args[0], CultureInfo.InvariantCulture);
                var text = System.Convert.ToString(args[1], CultureInfo.InvariantCulture);
                var start = args.Length > 2 && !(args[2] is DBNull) ? Math.Max(System.Convert.ToInt32(args[2]) - 1, 0) : 0;
                if (start > text.Length)
                    return 0L;
                return (long)(text.IndexOf(find, start, StringComparison.OrdinalIgnoreCase) + 1);
            }
        }

        [SqliteFunction(Name = "REVERSE", Arguments = 1, FuncType = FunctionType.Scalar)]
        private sealed class Reverse : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] == null || args[0] is DBNull)
                    return DBNull.Value;
                var chars = System.Convert.ToString(args[0], CultureInfo.InvariantCulture).ToCharArray();
                Array.Reverse(chars);
                return new string(chars);
            }
        }

        /// <summary>
        /// CONVERT('type', value) (the command rewrite quotes the type): SQLite columns are typeless and dates are
        /// stored as ISO 8601 text, so dates and strings pass through; numbers are converted.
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
                switch (type)
                {
                    case "int":
                    case "bigint":
                    case "smallint":
                    case "tinyint":
                    case "bit":
                        return System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    case "float":
                    case "real":
                    case "numeric":
                    case "decimal":
                    case "money":
                        return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    case "datetime":
                        if (value is string)
                            return DateTime.Parse((string)value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
                        return value;
                    default:
                        return System.Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
