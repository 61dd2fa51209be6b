// Stand-in for Microsoft SQL Server Compact 4.0's Code First Migrations SQL generator
// (registered for System.Data.SqlServerCe.4.0). It writes SQLite DDL for the stand-in's SQLite file; where
// SQLite has no ALTER TABLE form (alter column, add/drop primary or foreign key, an added column whose default
// is an expression) it writes one table-rebuild statement that SqlCeCommand carries out on the live schema.
namespace System.Data.SqlServerCe
{
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Data.Entity.Core.Metadata.Edm;
    using System.Data.Entity.Migrations.Model;
    using System.Data.Entity.Migrations.Sql;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Turns each batch of migration operations into SQLite statements instead of SQL Server
    /// Compact's T-SQL. A created table takes in every foreign key added to it in the same batch,
    /// and those operations are then skipped. Rebuild statements, and any SqlOperation that asks
    /// for it, are marked to run outside the migration transaction. History operations become plain
    /// SQL with their parameters written inline, and the provider manifest token is ignored.
    /// </summary>
    public class SqlCeMigrationSqlGenerator : MigrationSqlGenerator
    {
        private static readonly string[] NoArgs = new string[0];

        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            var operations = migrationOperations.ToList();
            var statements = new List<MigrationStatement>();
            // Foreign keys of a table created in this batch go into its CREATE TABLE.
            var consumed = new HashSet<MigrationOperation>();
            foreach (var operation in operations)
            {
                if (consumed.Contains(operation))
                    continue;
                foreach (var sql in Generate(operation, operations, consumed))
                    statements.Add(new MigrationStatement
                    {
                        Sql = sql,
                        SuppressTransaction = operation is SqlOperation && ((SqlOperation)operation).SuppressTransaction || SqlCeSchema.IsRebuild(sql)
                    });
            }
            return statements;
        }

        private IEnumerable<string> Generate(MigrationOperation operation, List<MigrationOperation> all, HashSet<MigrationOperation> consumed)
        {
            var createTable = operation as CreateTableOperation;
            if (createTable != null)
            {
                var table = Name(createTable.Name);
                var keyColumns = createTable.PrimaryKey != null ? createTable.PrimaryKey.Columns.ToList() : new List<string>();
                var parts = new List<string>();
                // Only a lone integer key column becomes an autoincrementing rowid key, whatever
                // its IsIdentity says, and IsIdentity on any other column is ignored; SQL Server
                // Compact's generator writes IDENTITY from IsIdentity instead.
                var rowidKey = keyColumns.Count == 1
                    && SqlCeSchema.IsInteger(StoreType(createTable.Columns.First(c => c.Name == keyColumns[0]))) ? keyColumns[0] : null;
                foreach (var c in createTable.Columns)
                    parts.Add(c.Name == rowidKey
                        ? SqlCeSchema.Quote(c.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL"
                        : ColumnDefinition(c, false));
                if (keyColumns.Count > 0 && rowidKey == null)
                    parts.Add("PRIMARY KEY (" + string.Join(", ", keyColumns.Select(SqlCeSchema.Quote)) + ")");
                foreach (var fk in all.OfType<AddForeignKeyOperation>().Where(f => Name(f.DependentTable) == table))
                {
                    parts.Add(SqlCeSchema.ForeignKeyClause(fk.DependentColumns, Name(fk.PrincipalTable), fk.PrincipalColumns, fk.CascadeDelete));
                    consumed.Add(fk);
                }
                yield return "CREATE TABLE " + SqlCeSchema.Quote(table) + " (" + string.Join(", ", parts) + ")";
                yield break;
            }

            var addColumn = operation as AddColumnOperation;
            if (addColumn != null)
            {
                var definition = ColumnDefinition(addColumn.Column, true);
                // SQLite's ADD COLUMN takes constant defaults only; an expression default (GetDate()) needs a rebuild.
                if (addColumn.Column.DefaultValueSql != null)
                    yield return SqlCeSchema.RebuildStatement(Name(addColumn.Table), "addcolumn", definition);
                else
                    yield return "ALTER TABLE " + Table(addColumn.Table) + " ADD COLUMN " + definition;
                yield break;
            }

            var dropColumn = operation as DropColumnOperation;
            if (dropColumn != null)
            {
                yield return "ALTER TABLE " + Table(dropColumn.Table) + " DROP COLUMN " + SqlCeSchema.Quote(dropColumn.Name);
                yield break;
            }

            var alterColumn = operation as AlterColumnOperation;
            if (alterColumn != null)
            {
                yield return SqlCeSchema.RebuildStatement(Name(alterColumn.Table), "altercolumn", ColumnDefinition(alterColumn.Column, false));
                yield break;
            }

            var createIndex = operation as CreateIndexOperation;
            if (createIndex != null)
            {
                // IF NOT EXISTS: V2's model snapshot comes from EF 4.3, which recorded no indexes, so EF 6's automatic
                // migration asks again for the foreign key indexes that V2 already created under the same names.
                yield return "CREATE " + (createIndex.IsUnique ? "UNIQUE " : string.Empty) + "INDEX IF NOT EXISTS " +
                    SqlCeSchema.Quote(IndexName(createIndex.Table, createIndex.Name)) + " ON " + Table(createIndex.Table) +
                    " (" + string.Join(", ", createIndex.Columns.Select(SqlCeSchema.Quote)) + ")";
                yield break;
            }

            var dropIndex = operation as DropIndexOperation;
            if (dropIndex != null)
            {
                yield return "DROP INDEX IF EXISTS " + SqlCeSchema.Quote(IndexName(dropIndex.Table, dropIndex.Name));
                yield break;
            }

            var addPrimaryKey = operation as AddPrimaryKeyOperation;
            if (addPrimaryKey != null)
            {
                yield return SqlCeSchema.RebuildStatement(Name(addPrimaryKey.Table), "addpk", string.Join(",", addPrimaryKey.Columns));
                yield break;
            }

            var dropPrimaryKey = operation as DropPrimaryKeyOperation;
            if (dropPrimaryKey != null)
            {
                yield return SqlCeSchema.RebuildStatement(Name(dropPrimaryKey.Table), "droppk", NoArgs);
                yield break;
            }

            var addForeignKey = operation as AddForeignKeyOperation;
            if (addForeignKey != null)
            {
                yield return SqlCeSchema.RebuildStatement(Name(addForeignKey.DependentTable), "addfk",
                    string.Join(",", addForeignKey.DependentColumns), Name(addForeignKey.PrincipalTable),
                    string.Join(",", addForeignKey.PrincipalColumns), addForeignKey.CascadeDelete ? "cascade" : "none");
                yield break;
            }

            var dropForeignKey = operation as DropForeignKeyOperation;
            if (dropForeignKey != null)
            {
                yield return SqlCeSchema.RebuildStatement(Name(dropForeignKey.DependentTable), "dropfk",
                    dropForeignKey.Name ?? string.Empty, string.Join(",", dropForeignKey.DependentColumns));
                yield break;
            }

            var sqlOperation = operation as SqlOperation;
            if (sqlOperation != null)
            {
                yield return sqlOperation.Sql;
                yield break;
            }

            var history = operation as HistoryOperation;
            if (history != null)
            {
                foreach (var tree in history.CommandTrees)
                    yield return Inline(SqlCeProviderServices.CreateSqliteCommand(tree));
                yield break;
            }

            throw new NotSupportedException("The SQL Server Compact stand-in cannot migrate " + operation.GetType().Name + ".");
        }

        /// <summary>"name" type [NOT NULL] [DEFAULT x]; a NOT NULL string column added to a table gets ''.</summary>
        private static string ColumnDefinition(ColumnModel column, bool addedToTable)
        {
            var sql = new StringBuilder(SqlCeSchema.Quote(column.Name) + " " + StoreType(column));
            var notNull = column.IsNullable == false;
            if (notNull)
                sql.Append(" NOT NULL");
            // Only DefaultValueSql is written and a constant DefaultValue is ignored. A NOT NULL
            // column added without a default gets '' whatever its type, where Entity Framework's
            // generators write the given value or the default of the CLR type.
            if (column.DefaultValueSql != null)
                sql.Append(" DEFAULT " + DefaultSql(column.DefaultValueSql));
            else if (notNull && addedToTable)
                sql.Append(" DEFAULT ''");
            return sql.ToString();
        }

        private static string StoreType(ColumnModel column)
        {
            if (!string.IsNullOrEmpty(column.StoreType))
                return column.StoreType;
            switch (column.Type)
            {
                case PrimitiveTypeKind.Int64: return "integer";
                case PrimitiveTypeKind.Int32: return "int";
                case PrimitiveTypeKind.Boolean: return "bit";
                case PrimitiveTypeKind.DateTime: return "datetime";
                case PrimitiveTypeKind.Binary: return "blob";
                case PrimitiveTypeKind.String:
                    return column.MaxLength.HasValue ? "nvarchar(" + column.MaxLength.Value + ")" : "ntext";
                // Any other kind, such as Decimal, Guid or Double, falls back to text and loses
                // its facets, where SQL Server Compact has its own store types for these.
                default: return "text";
            }
        }

        /// <summary>SQL CE's GetDate() (local time) as a SQLite expression; other expressions pass as they are.</summary>
        private static string DefaultSql(string sql)
        {
            if (Regex.IsMatch(sql.Trim(), @"^getdate\s*\(\s*\)$", RegexOptions.IgnoreCase))
                return "(strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime'))";
            return "(" + sql + ")";
        }

        /// <summary>A history command's text with its parameters written as literals (migration statements carry no parameters).</summary>
        private static string Inline(DbCommand command)
        {
            var values = command.Parameters.Cast<DbParameter>().ToDictionary(p => p.ParameterName.TrimStart('@', ':', '$'), p => p.Value);
            return Regex.Replace(command.CommandText, @"[@:$](\w+)", m =>
            {
                object value;
                return values.TryGetValue(m.Groups[1].Value, out value) ? Literal(value) : m.Value;
            });
        }

        private static string Literal(object value)
        {
            if (value is byte[])
                return "X'" + BitConverter.ToString((byte[])value).Replace("-", string.Empty) + "'";
            return SqlCeSchema.Literal((string)value);
        }

        /// <summary>SQL CE has no schemas: "dbo.Pages" is the table Pages.</summary>
        private static string Name(string name)
        {
            var dot = name.LastIndexOf('.');
            return dot >= 0 ? name.Substring(dot + 1) : name;
        }

        private static string Table(string name)
        {
            return SqlCeSchema.Quote(Name(name));
        }

        /// <summary>SQLite index names are global to the file, so the table name goes in front.</summary>
        private static string IndexName(string table, string index)
        {
            return Name(table) + "_" + index;
        }
    }
}
