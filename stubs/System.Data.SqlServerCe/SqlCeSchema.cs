// Stand-in for Microsoft SQL Server Compact 4.0: its INFORMATION_SCHEMA views, rebuilt as temporary SQLite
// views over sqlite_master and the pragma_* table functions, and the table rebuild that stands in for the
// ALTER TABLE forms SQLite lacks (alter column, add/drop primary or foreign key).
namespace System.Data.SqlServerCe
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Mono.Data.Sqlite;

    /// <summary>
    /// The INFORMATION_SCHEMA views here carry only the name columns their SELECTs list, fewer than
    /// SQL Server Compact's views, and every key is named PK_table or FK_table_principal_columns
    /// rather than with the name the constraint was created under.
    /// </summary>
    internal static class SqlCeSchema
    {
        /// <summary>Created on every connection; callers' "INFORMATION_SCHEMA.X" is rewritten to "INFORMATION_SCHEMA_X".</summary>
        public const string InformationSchemaViews = @"
CREATE TEMP VIEW IF NOT EXISTS INFORMATION_SCHEMA_TABLES AS
  SELECT name COLLATE NOCASE AS TABLE_NAME FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite\_%' ESCAPE '\';
CREATE TEMP VIEW IF NOT EXISTS INFORMATION_SCHEMA_COLUMNS AS
  SELECT t.TABLE_NAME, c.name COLLATE NOCASE AS COLUMN_NAME FROM INFORMATION_SCHEMA_TABLES t JOIN pragma_table_info(t.TABLE_NAME) c;
CREATE TEMP VIEW IF NOT EXISTS INFORMATION_SCHEMA_INDEXES AS
  SELECT t.TABLE_NAME, c.name COLLATE NOCASE AS COLUMN_NAME
  FROM INFORMATION_SCHEMA_TABLES t JOIN pragma_index_list(t.TABLE_NAME) i JOIN pragma_index_info(i.name) c;
CREATE TEMP VIEW IF NOT EXISTS INFORMATION_SCHEMA_KEY_COLUMN_USAGE AS
  SELECT 'PK_' || t.TABLE_NAME AS CONSTRAINT_NAME, t.TABLE_NAME, c.name COLLATE NOCASE AS COLUMN_NAME
  FROM INFORMATION_SCHEMA_TABLES t JOIN pragma_table_info(t.TABLE_NAME) c WHERE c.pk > 0
  UNION ALL
  SELECT 'FK_' || t.TABLE_NAME || '_' || f.""table"" || '_' ||
         (SELECT group_concat(g.""from"", '_') FROM pragma_foreign_key_list(t.TABLE_NAME) g WHERE g.id = f.id),
         t.TABLE_NAME, f.""from""
  FROM INFORMATION_SCHEMA_TABLES t JOIN pragma_foreign_key_list(t.TABLE_NAME) f;
CREATE TEMP VIEW IF NOT EXISTS INFORMATION_SCHEMA_TABLE_CONSTRAINTS AS
  SELECT DISTINCT k.CONSTRAINT_NAME,
         CASE WHEN k.CONSTRAINT_NAME LIKE 'PK\_%' ESCAPE '\' THEN 'PRIMARY KEY' ELSE 'FOREIGN KEY' END AS CONSTRAINT_TYPE
  FROM INFORMATION_SCHEMA_KEY_COLUMN_USAGE k;";

        // ----- table rebuild, written by SqlCeMigrationSqlGenerator as one statement and done here on the live schema -----

        private const string RebuildPrefix = "-- sqlce rebuild\n";

        public static bool IsRebuild(string sql)
        {
            return sql != null && sql.StartsWith(RebuildPrefix, StringComparison.Ordinal);
        }

        /// <summary>A rebuild statement: table, then the change as "kind" and its arguments, one per line.</summary>
        public static string RebuildStatement(string table, string kind, params string[] args)
        {
            return RebuildPrefix + table + "\n" + kind + (args.Length > 0 ? "\n" + string.Join("\n", args) : string.Empty);
        }

        private sealed class Column
        {
            public string Name, Type, Default;
            public bool NotNull;
        }

        private sealed class ForeignKey
        {
            public List<string> Columns = new List<string>(), PrincipalColumns = new List<string>();
            public string PrincipalTable, OnDelete;

            public string Name(string table)
            {
                // The name is derived each time from the table, the principal table and the
                // dependent columns (Orders with CustomerId referencing Customers gives
                // FK_Orders_Customers_CustomerId); SQL Server Compact keeps the name given at
                // creation, so dropfk finds a key created under any other name only when its
                // columns are passed as well.
                return "FK_" + table + "_" + PrincipalTable + "_" + string.Join("_", Columns);
            }
        }

        /// <summary>
        /// Kinds: addcolumn/altercolumn (argument: column definition, name first), addpk (columns),
        /// droppk, addfk (columns; principal table; principal columns; cascade), dropfk (name or columns).
        /// </summary>
        public static int Rebuild(SqliteConnection connection, string statement)
        {
            var lines = statement.Substring(RebuildPrefix.Length).Split('\n');
            var table = lines[0];
            var kind = lines[1];

            var columns = new List<Column>();
            var primaryKey = new List<KeyValuePair<int, string>>();
            foreach (var row in Query(connection, "PRAGMA table_info(" + Quote(table) + ")"))
            {
                columns.Add(new Column
                {
                    Name = (string)row["name"],
                    Type = row["type"] as string ?? string.Empty,
                    NotNull = Convert.ToInt64(row["notnull"]) != 0,
                    Default = row["dflt_value"] as string
                });
                var pk = Convert.ToInt32(row["pk"]);
                if (pk > 0)
                    primaryKey.Add(new KeyValuePair<int, string>(pk, (string)row["name"]));
            }
            if (columns.Count == 0)
                throw new InvalidOperationException("The table " + table + " does not exist.");
            var keyColumns = primaryKey.OrderBy(p => p.Key).Select(p => p.Value).ToList();

            var foreignKeys = new List<ForeignKey>();
            foreach (var group in Query(connection, "PRAGMA foreign_key_list(" + Quote(table) + ")").GroupBy(r => Convert.ToInt64(r["id"])))
            {
                var fk = new ForeignKey { PrincipalTable = (string)group.First()["table"], OnDelete = group.First()["on_delete"] as string };
                foreach (var row in group.OrderBy(r => Convert.ToInt64(r["seq"])))
                {
                    fk.Columns.Add((string)row["from"]);
                    fk.PrincipalColumns.Add(row["to"] as string ?? (string)row["from"]);
                }
                foreignKeys.Add(fk);
            }
            var indexes = Query(connection, "SELECT sql FROM main.sqlite_master WHERE type = 'index' AND sql IS NOT NULL AND tbl_name = " + Literal(table))
                .Select(r => (string)r["sql"]).ToList();

            var copied = columns.Select(c => c.Name).ToList();
            var args = lines.Skip(2).ToList();
            switch (kind)
            {
                case "addcolumn":
                    columns.Add(ParseColumn(args[0]));
                    break;
                case "altercolumn":
                    var altered = ParseColumn(args[0]);
                    var index = columns.FindIndex(c => string.Equals(c.Name, altered.Name, StringComparison.OrdinalIgnoreCase));
                    if (index < 0)
                        throw new InvalidOperationException("The column " + table + "." + altered.Name + " does not exist.");
                    columns[index] = altered;
                    break;
                case "addpk":
                    keyColumns = args[0].Split(',').ToList();
                    break;
                case "droppk":
                    keyColumns.Clear();
                    break;
                case "addfk":
                    foreignKeys.Add(new ForeignKey
                    {
                        Columns = args[0].Split(',').ToList(),
                        PrincipalTable = args[1],
                        PrincipalColumns = args[2].Split(',').ToList(),
                        OnDelete = args[3] == "cascade" ? "CASCADE" : "NO ACTION"
                    });
                    break;
                case "dropfk":
                    var name = args[0].Replace("dbo.", string.Empty);
                    var columnsOfKey = args.Count > 1 ? args[1].Split(',') : new string[0];
                    foreignKeys.RemoveAll(fk => string.Equals(fk.Name(table), name, StringComparison.OrdinalIgnoreCase)
                        || (columnsOfKey.Length > 0 && fk.Columns.SequenceEqual(columnsOfKey, StringComparer.OrdinalIgnoreCase)));
                    break;
                default:
                    throw new NotSupportedException("Unknown table rebuild: " + kind);
            }

            // The rows are copied with foreign keys off, so that dropping the old table neither cascades nor fails on
            // the rows that reference it (the pragma holds outside a transaction: the generator suppresses EF's).
            var temp = table + "__rebuild";
            var sql = new List<string>
            {
                "PRAGMA foreign_keys = OFF",
                "SAVEPOINT rebuild",
                "CREATE TABLE " + Quote(temp) + " (" + TableBody(columns, keyColumns, foreignKeys) + ")",
                "INSERT INTO " + Quote(temp) + " (" + string.Join(", ", copied.Select(Quote)) + ") SELECT " +
                    string.Join(", ", copied.Select(Quote)) + " FROM " + Quote(table),
                "DROP TABLE " + Quote(table),
                "ALTER TABLE " + Quote(temp) + " RENAME TO " + Quote(table)
            };
            sql.AddRange(indexes);
            sql.Add("RELEASE rebuild");
            sql.Add("PRAGMA foreign_keys = ON");
            foreach (var text in sql)
                using (var command = new SqliteCommand(text, connection))
                    command.ExecuteNonQuery();
            return 0;
        }

        /// <summary>
        /// The body of CREATE TABLE. A single integer key column becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT,
        /// the only form that generates values (SQL CE's identity); other keys are a PRIMARY KEY constraint.
        /// </summary>
        private static string TableBody(List<Column> columns, List<string> keyColumns, List<ForeignKey> foreignKeys)
        {
            var parts = new List<string>();
            var rowidKey = keyColumns.Count == 1 && IsInteger(columns.First(c => string.Equals(c.Name, keyColumns[0], StringComparison.OrdinalIgnoreCase)).Type)
                ? keyColumns[0] : null;
            foreach (var c in columns)
            {
                if (string.Equals(c.Name, rowidKey, StringComparison.OrdinalIgnoreCase))
                    parts.Add(Quote(c.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL");
                else
                    parts.Add(Quote(c.Name) + " " + c.Type + (c.NotNull ? " NOT NULL" : string.Empty) + (c.Default != null ? " DEFAULT (" + c.Default + ")" : string.Empty));
            }
            if (keyColumns.Count > 0 && rowidKey == null)
                parts.Add("PRIMARY KEY (" + string.Join(", ", keyColumns.Select(Quote)) + ")");
            foreach (var fk in foreignKeys)
                parts.Add(ForeignKeyClause(fk.Columns, fk.PrincipalTable, fk.PrincipalColumns, string.Equals(fk.OnDelete, "CASCADE", StringComparison.OrdinalIgnoreCase)));
            return string.Join(", ", parts);
        }

        public static string ForeignKeyClause(IEnumerable<string> columns, string principalTable, IEnumerable<string> principalColumns, bool cascadeDelete)
        {
            return "FOREIGN KEY (" + string.Join(", ", columns.Select(Quote)) + ") REFERENCES " + Quote(principalTable) +
                " (" + string.Join(", ", principalColumns.Select(Quote)) + ")" + (cascadeDelete ? " ON DELETE CASCADE" : string.Empty);
        }

        public static bool IsInteger(string type)
        {
            var t = (type ?? string.Empty).Trim().ToUpperInvariant();
            return t == "INTEGER" || t == "INT" || t == "BIGINT" || t == "SMALLINT" || t == "TINYINT";
        }

        /// <summary>Parses a definition written by the generator: "name" type [NOT NULL] [DEFAULT expr].</summary>
        private static Column ParseColumn(string definition)
        {
            var end = definition.IndexOf('"', 1);
            var column = new Column { Name = definition.Substring(1, end - 1).Replace("\"\"", "\"") };
            var rest = definition.Substring(end + 1).Trim();
            var defaultAt = rest.IndexOf(" DEFAULT ", StringComparison.Ordinal);
            if (defaultAt >= 0)
            {
                column.Default = rest.Substring(defaultAt + 9).Trim();
                rest = rest.Substring(0, defaultAt);
            }
            if (rest.EndsWith(" NOT NULL", StringComparison.Ordinal))
            {
                column.NotNull = true;
                rest = rest.Substring(0, rest.Length - 9);
            }
            column.Type = rest.Trim();
            return column;
        }

        private static List<Dictionary<string, object>> Query(SqliteConnection connection, string sql)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var command = new SqliteCommand(sql, connection))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < reader.FieldCount; i++)
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(row);
                }
            return rows;
        }

        public static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        public static string Literal(string text)
        {
            return "'" + text.Replace("'", "''") + "'";
        }
    }
}
