/*
 * Extension methods on ECModelContext answer schema questions with raw SQL against the
 * INFORMATION_SCHEMA views through Database.SqlQuery. The existence checks read one COUNT(1) row
 * and report whether it is above zero. The name lookups return the first CONSTRAINT_NAME row, or
 * null when there is none. The methods share no state, and each runs its own query when called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Data.SqlServerCe;
using EC.Data.Sql;
using System.Data.Entity;

namespace EC.Extensions
{
    public static class DatabaseExtension
    {
        /// <summary>
        /// Method untuk memeriksa apakah sebuah column sudah ada pada sebuah table.
        /// </summary>
        public static bool IsColumnExists(this ECModelContext context, string tableName, string columnName)
        {
            // SqlQuery binds {0} and {1} as query parameters in argument order, so columnName must
            // come first here to match column_Name = {0}; ToList runs the query at once.
            List<int> columns = context.Database.SqlQuery<int>
                (@"SELECT count(1) FROM INFORMATION_SCHEMA.columns WHERE (column_Name = {0}) AND (table_Name = {1})", columnName, tableName)
                .ToList<int>();
            // COUNT yields one row, but the Count guard keeps an empty result from throwing on
            // columns[0] and treats it as not found.
            return columns.Count > 0 && columns[0] > 0;
        }
        public static bool IsIndexExists(this ECModelContext context, string tableName, string columnName)
        {
            // As in IsColumnExists, columnName binds to {0} and tableName to {1}.
            List<int> columns = context.Database.SqlQuery<int>
                (@"SELECT count(1) FROM INFORMATION_SCHEMA.INDEXES WHERE (column_Name = {0}) AND (table_Name = {1})", columnName, tableName)
                .ToList<int>();
            return columns.Count > 0 && columns[0] > 0;
        }

        /// <summary>
        /// Method untuk memeriksa apakah sebuah table sudah ada atau anda.
        /// </summary>
        public static bool IsTableExists(this ECModelContext context, string tableName)
        {
            List<int> tableIndexes = context.Database.SqlQuery<int>
                (@"SELECT COUNT(1) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = {0}", tableName)
                .ToList<int>();
            return tableIndexes.Count > 0 && tableIndexes[0] > 0;
        }

        /// <summary>
        /// Method untuk memeriksa apakah sebuah foreign key sudah ada atau anda.
        /// </summary>
        public static bool IsForeignKeyExists(this ECModelContext context, string tableName, string columnName)
        {
            // Joining key-column usage to table constraints by constraint name limits the count to
            // columns in FOREIGN KEY constraints; unlike IsColumnExists, tableName is {0} here and
            // columnName is {1}.
            List<int> foreignKeyIndexes = context.Database.SqlQuery<int>
                (@"SELECT COUNT(1) FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE A INNER JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS B " +
                    "ON A.CONSTRAINT_NAME = B.CONSTRAINT_NAME WHERE B.CONSTRAINT_TYPE = 'FOREIGN KEY' " +
                    "AND A.TABLE_NAME = {0} AND A.COLUMN_NAME = {1}", tableName, columnName)
                .ToList<int>();
            return foreignKeyIndexes.Count > 0 && foreignKeyIndexes[0] > 0;
        }

        /// <summary>
        /// Method untuk mendapat nama foreign key sebuah column
        /// </summary>
        public static string GetForeignKeyName(this ECModelContext context, string tableName, string columnName)
        {
            // Uses the same filter as IsForeignKeyExists but selects names; with no ORDER BY, the
            // first name is not fixed when the column is in several foreign keys.
            List<string> foreignKeyIndexes = context.Database.SqlQuery<string>
                (@"SELECT A.CONSTRAINT_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE A INNER JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS B " +
                    "ON A.CONSTRAINT_NAME = B.CONSTRAINT_NAME WHERE B.CONSTRAINT_TYPE = 'FOREIGN KEY' " +
                    "AND A.TABLE_NAME = {0} AND A.COLUMN_NAME = {1}", tableName, columnName)
                .ToList<string>();

            // Null rather than an exception means the column has no foreign key, so callers must
            // check for it.
            if (foreignKeyIndexes.Count <= 0)
                return null;
            else
                return foreignKeyIndexes[0];
        }

        /// <summary>
        /// Method untuk memeriksa apakah sebuah table mempunyai primary key anda atau tidak.
        /// </summary>
        public static bool IsPrimaryKeyExists(this ECModelContext context, string tableName)
        {
            // The join yields one row per key column, so a primary key over two columns counts 2;
            // any positive count means a primary key exists.
            List<int> primaryKeyIndexes = context.Database.SqlQuery<int>
                                            (@"SELECT COUNT(1) FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE A INNER JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS B " +
                                            "ON A.CONSTRAINT_NAME = B.CONSTRAINT_NAME WHERE B.CONSTRAINT_TYPE = 'PRIMARY KEY' AND A.TABLE_NAME = {0}", tableName)
                                            .ToList<int>();
            return primaryKeyIndexes.Count > 0 && primaryKeyIndexes[0] > 0;
        }

        /// <summary>
        /// Method untuk mendapatkan nama primary key table.
        /// </summary>
        public static string GetPrimaryKeyName(this ECModelContext context, string tableName)
        {
            List<string> primaryKeyIndexes = context.Database.SqlQuery<string>
                                            (@"SELECT A.CONSTRAINT_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE A INNER JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS B " +
                                            "ON A.CONSTRAINT_NAME = B.CONSTRAINT_NAME WHERE B.CONSTRAINT_TYPE = 'PRIMARY KEY' AND A.TABLE_NAME = {0}", tableName)
                                            .ToList<string>();

            // Every row of a composite key carries the same constraint name, so the first row is
            // enough; null means no primary key.
            if (primaryKeyIndexes.Count <= 0)
                return null;
            else
                return primaryKeyIndexes[0];
        }
    }
}
