/* Stand-in for SQL Server: answers the INFORMATION_SCHEMA statements that Effinator sends, with
   SQL Server's meaning, from a loaded schema. Any other statement is an error. */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServer
{
    public class ResultSet
    {
        public string[] Names;
        /// <summary>Which columns are int; the others are nvarchar.</summary>
        public bool[] IsInt;
        public List<object[]> Rows = new List<object[]>();
    }

    public class StatementException : Exception
    {
        public StatementException(string message) : base(message)
        {
        }
    }

    public static class Statements
    {
        private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;

        private static readonly string[] TablesColumns = { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" };

        private const string ColumnsQuery =
            "SELECT COL.COLUMN_NAME, COL.IS_NULLABLE, COL.DATA_TYPE, CST.CONSTRAINT_TYPE, KCU.TABLE_NAME AS REFERENTIAL_TABLE_SOURCE, COL.CHARACTER_MAXIMUM_LENGTH FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE KCU INNER JOIN INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS RCN ON KCU.CONSTRAINT_NAME = RCN.UNIQUE_CONSTRAINT_NAME RIGHT OUTER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE KCU2 INNER JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS CST ON KCU2.CONSTRAINT_NAME = CST.CONSTRAINT_NAME AND KCU2.TABLE_NAME = CST.TABLE_NAME ON RCN.CONSTRAINT_NAME = KCU2.CONSTRAINT_NAME RIGHT OUTER JOIN INFORMATION_SCHEMA.COLUMNS COL ON KCU2.TABLE_NAME = COL.TABLE_NAME AND KCU2.COLUMN_NAME = COL.COLUMN_NAME WHERE COL.TABLE_NAME = {0} GROUP BY COL.COLUMN_NAME, COL.IS_NULLABLE, COL.DATA_TYPE, CST.CONSTRAINT_TYPE, KCU.TABLE_NAME, COL.ORDINAL_POSITION, COL.CHARACTER_MAXIMUM_LENGTH ORDER BY COL.ORDINAL_POSITION";

        public static ResultSet Execute(Schema schema, string database, string sql, IDictionary<string, string> parameters)
        {
            var text = Regex.Replace(sql, @"\s+", " ").Trim();
            var columns = Regex.Match(text, "^" + Regex.Escape(ColumnsQuery).Replace(@"\{0}", @"(@\w+)") + "$", RegexOptions.IgnoreCase);
            if (columns.Success)
                return SelectColumns(schema, Value(columns.Groups[1].Value, parameters));

            var tables = Regex.Match(text, @"^SELECT TABLE_NAME from INFORMATION_SCHEMA\.TABLES WHERE (.+?)( ORDER BY TABLE_NAME)?$", RegexOptions.IgnoreCase);
            if (tables.Success)
                return SelectTables(schema, database, tables.Groups[1].Value, tables.Groups[2].Success, parameters);

            throw new StatementException("The SQL Server stand-in does not answer this statement: " + text);
        }

        /// <summary>
        /// INFORMATION_SCHEMA.TABLES filtered by a conjunction of =, &lt;&gt; and IN predicates.
        /// </summary>
        private static ResultSet SelectTables(Schema schema, string database, string where, bool ordered, IDictionary<string, string> parameters)
        {
            // Each table is listed under schema dbo, with type BASE TABLE and the login's database
            // as its catalog; SQL Server would list each table's own schema, and views too, with
            // type VIEW.
            var rows = schema.Tables.Select(t => TablesColumns.Zip(new[] { database, "dbo", t.Name, "BASE TABLE" }, (c, v) => new { c, v })
                .ToDictionary(x => x.c, x => x.v, Names)).ToList();

            foreach (var predicate in Regex.Split(where, " and ", RegexOptions.IgnoreCase))
            {
                var match = Regex.Match(predicate, @"^(\w+) (?:(=|<>) (.+)|IN \((.+)\))$", RegexOptions.IgnoreCase);
                if (!match.Success)
                    throw new StatementException("The SQL Server stand-in does not answer this predicate: " + predicate);
                var column = match.Groups[1].Value;
                if (!TablesColumns.Contains(column, Names))
                    throw new StatementException("Invalid column name '" + column + "'.");
                var values = match.Groups[4].Success
                    ? match.Groups[4].Value.Split(',').Select(v => Value(v.Trim(), parameters)).ToList()
                    : new List<string> { Value(match.Groups[3].Value, parameters) };
                var equal = match.Groups[2].Value != "<>";
                // A parameter whose value is NULL matches no row, so = and IN drop every row as in
                // SQL Server, but <> keeps every row, whereas SQL Server's comparison with NULL
                // keeps none.
                rows = rows.Where(r => values.Contains(r[column], Names) == equal).ToList();
            }

            if (ordered) rows = rows.OrderBy(r => r["TABLE_NAME"], Names).ToList();
            var result = new ResultSet { Names = new[] { "TABLE_NAME" }, IsInt = new[] { false } };
            result.Rows.AddRange(rows.Select(r => new object[] { r["TABLE_NAME"] }));
            return result;
        }

        /// <summary>
        /// The columns query of Queries/DatabaseColumns.cs, joined over the INFORMATION_SCHEMA views
        /// as it is written: a row per key constraint of each column, with the referenced table for
        /// a foreign key, or one row of NULLs for a column in no key; grouped, in column order.
        /// </summary>
        private static ResultSet SelectColumns(Schema schema, string tableName)
        {
            var keyColumnUsage = schema.Constraints.SelectMany(c => c.Columns.Select(column => new { c.Name, c.Table, Column = column })).ToList();
            var referenced = from kcu in keyColumnUsage
                             from rcn in schema.Constraints
                             where rcn.Type == "FOREIGN KEY" && Names.Equals(kcu.Name, rcn.UniqueConstraintName)
                             select new { rcn.Name, kcu.Table };
            var keys = (from kcu2 in keyColumnUsage
                        from cst in schema.Constraints
                        where Names.Equals(kcu2.Name, cst.Name) && Names.Equals(kcu2.Table, cst.Table)
                        select new { kcu2.Table, kcu2.Column, cst.Type, References = referenced.Where(r => Names.Equals(r.Name, kcu2.Name)).Select(r => r.Table).DefaultIfEmpty() })
                .SelectMany(k => k.References.Select(r => new { k.Table, k.Column, k.Type, Referenced = r })).ToList();

            var result = new ResultSet
            {
                Names = new[] { "COLUMN_NAME", "IS_NULLABLE", "DATA_TYPE", "CONSTRAINT_TYPE", "REFERENTIAL_TABLE_SOURCE", "CHARACTER_MAXIMUM_LENGTH" },
                IsInt = new[] { false, false, false, false, false, true }
            };
            var seen = new HashSet<string>();
            foreach (var table in schema.Tables.Where(t => Names.Equals(t.Name, tableName)))
                foreach (var column in table.Columns)
                {
                    var columnKeys = keys.Where(k => Names.Equals(k.Table, table.Name) && Names.Equals(k.Column, column.Name))
                        .Select(k => new[] { k.Type, k.Referenced }).DefaultIfEmpty(new string[] { null, null });
                    foreach (var key in columnKeys)
                    {
                        var row = new object[] { column.Name, column.IsNullable ? "YES" : "NO", column.DataType, key[0], key[1], column.MaxLength };
                        if (seen.Add(string.Join("\u0001", row.Select(v => v == null ? "\u0002" : v.ToString().ToUpperInvariant()))))
                            result.Rows.Add(row);
                    }
                }
            return result;
        }

        /// <summary>A string literal, or the value of a declared parameter.</summary>
        private static string Value(string token, IDictionary<string, string> parameters)
        {
            var literal = Regex.Match(token, "^N?'((?:[^']|'')*)'$", RegexOptions.IgnoreCase);
            if (literal.Success) return literal.Groups[1].Value.Replace("''", "'");
            string value;
            if (token.StartsWith("@") && parameters.TryGetValue(token, out value)) return value;
            throw new StatementException("Must declare the scalar variable \"" + token + "\".");
        }
    }
}
