/* Stand-in for SQL Server: the tables, columns and key constraints of the CREATE TABLE statements
   of a T-SQL script, as INFORMATION_SCHEMA shows them. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServer
{
    public class SchemaColumn
    {
        public string Name;
        public string DataType;
        public int? MaxLength;
        public bool IsNullable = true;
    }

    public class SchemaTable
    {
        public string Name;
        public List<SchemaColumn> Columns = new List<SchemaColumn>();
    }

    public class KeyConstraint
    {
        public string Name;
        public string Type;
        public string Table;
        public List<string> Columns = new List<string>();
        public string ReferencedTable;
        public List<string> ReferencedColumns = new List<string>();
        /// <summary>For a foreign key, the primary key or unique constraint that it references.</summary>
        public string UniqueConstraintName;
    }

    public class Schema
    {
        private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
        private static readonly Regex Token = new Regex(
            @"\s+|--[^\n]*|/\*.*?\*/|\[(?<t>[^\]]*)\]|""(?<t>[^""]*)""|(?<t>'(?:[^']|'')*')|(?<t>[\w@#$]+|.)",
            RegexOptions.Singleline);

        public List<SchemaTable> Tables = new List<SchemaTable>();
        public List<KeyConstraint> Constraints = new List<KeyConstraint>();

        private List<string> _tokens;
        private int _at;

        public SchemaTable FindTable(string name)
        {
            return Tables.FirstOrDefault(t => Names.Equals(t.Name, name));
        }

        public static Schema Parse(string script)
        {
            var schema = new Schema
            {
                _tokens = Token.Matches(script).Cast<Match>().Where(m => m.Groups["t"].Success)
                    .Select(m => m.Groups["t"].Value).ToList()
            };
            // Every statement other than CREATE TABLE is passed over token by token, so ALTER
            // TABLE, CREATE UNIQUE INDEX and the like leave the schema unchanged, whereas SQL
            // Server runs them; a foreign key that relies on a unique index therefore finds no key
            // here.
            while (schema._at < schema._tokens.Count)
            {
                if (schema.Accept("CREATE") && schema.Accept("TABLE"))
                    schema.ParseTable();
                else
                    schema._at++;
            }
            foreach (var constraint in schema.Constraints.Where(c => c.Type == "FOREIGN KEY"))
                schema.ResolveReference(constraint);
            return schema;
        }

        private string Peek
        {
            get { return _at < _tokens.Count ? _tokens[_at] : ")"; }
        }

        private bool Accept(string word)
        {
            if (!Names.Equals(Peek, word)) return false;
            _at++;
            return true;
        }

        private string Next()
        {
            if (_at >= _tokens.Count) throw new InvalidDataException("The script ends inside a CREATE TABLE.");
            return _tokens[_at++];
        }

        private void Expect(string word)
        {
            if (!Accept(word)) throw new InvalidDataException("Expected " + word + " but found " + Peek + ".");
        }

        private string Name()
        {
            // Only the last part of a dotted name is kept, so dbo.Orders and sales.Orders count as
            // the same table and the second raises the duplicate error, while SQL Server keeps
            // them apart by schema.
            var name = Next();
            while (Accept(".")) name = Next();
            return name;
        }

        private List<string> NameList()
        {
            var names = new List<string>();
            Expect("(");
            do
            {
                names.Add(Next());
                if (!Accept("ASC")) Accept("DESC");
            } while (Accept(","));
            Expect(")");
            return names;
        }

        /// <summary>Passes over a parenthesised group, or one token.</summary>
        private void Skip()
        {
            var depth = 0;
            do
            {
                var token = Next();
                if (token == "(") depth++;
                if (token == ")") depth--;
            } while (depth > 0);
        }

        private void ParseTable()
        {
            var table = new SchemaTable { Name = Name() };
            if (FindTable(table.Name) != null)
                throw new InvalidDataException("There is already an object named '" + table.Name + "' in the database.");
            Tables.Add(table);
            Expect("(");
            do
            {
                var constraintName = Accept("CONSTRAINT") ? Next() : null;
                if (constraintName != null || IsConstraintStart())
                    ParseConstraint(table, constraintName, null);
                else
                    ParseColumn(table);
            } while (Accept(","));
            Expect(")");
        }

        private bool IsConstraintStart()
        {
            return new[] { "PRIMARY", "UNIQUE", "FOREIGN", "CHECK" }.Any(w => Names.Equals(Peek, w));
        }

        private void ParseColumn(SchemaTable table)
        {
            var column = new SchemaColumn { Name = Next(), DataType = Next().ToLowerInvariant() };
            int? length = null;
            if (Accept("("))
            {
                length = Accept("max") ? -1 : int.Parse(Next());
                if (Accept(",")) Next();
                Expect(")");
            }
            column.MaxLength = MaximumLength(column.DataType, length);
            table.Columns.Add(column);

            while (Peek != "," && Peek != ")")
            {
                var constraintName = Accept("CONSTRAINT") ? Next() : null;
                if (Accept("NOT"))
                {
                    Expect("NULL");
                    column.IsNullable = false;
                }
                else if (Accept("NULL"))
                    column.IsNullable = true;
                else if (IsConstraintStart() || Names.Equals(Peek, "REFERENCES"))
                    ParseConstraint(table, constraintName, column.Name);
                else if (Accept("IDENTITY"))
                {
                    if (Peek == "(") Skip();
                }
                else if (Accept("DEFAULT") || Accept("COLLATE"))
                {
                    Skip();
                    if (Peek == "(") Skip();
                }
                else
                    Skip();
            }
        }

        /// <summary>
        /// A table constraint names its columns; a column constraint is on its own column.
        /// </summary>
        private void ParseConstraint(SchemaTable table, string name, string column)
        {
            var constraint = new KeyConstraint { Table = table.Name };
            // A CHECK constraint is read past and not recorded, while SQL Server lists it in
            // TABLE_CONSTRAINTS with type CHECK.
            if (Accept("CHECK"))
            {
                Skip();
                return;
            }
            if (Accept("PRIMARY"))
            {
                Expect("KEY");
                constraint.Type = "PRIMARY KEY";
            }
            else if (Accept("UNIQUE"))
                constraint.Type = "UNIQUE";
            else
            {
                if (Accept("FOREIGN")) Expect("KEY");
                constraint.Type = "FOREIGN KEY";
            }
            if (!Accept("CLUSTERED")) Accept("NONCLUSTERED");
            constraint.Columns = column == null || Peek == "(" ? NameList() : new List<string> { column };
            if (constraint.Type == "FOREIGN KEY")
            {
                Expect("REFERENCES");
                constraint.ReferencedTable = Name();
                if (Peek == "(") constraint.ReferencedColumns = NameList();
            }
            if (Accept("WITH")) Skip();
            // ON DELETE or ON UPDATE and its action, or ON and a filegroup.
            while (Accept("ON"))
            {
                // Referential actions are read past and not kept, while SQL Server records them as
                // the DELETE_RULE and UPDATE_RULE of REFERENTIAL_CONSTRAINTS.
                if ((Accept("DELETE") || Accept("UPDATE")) && !Accept("NO")) Accept("SET");
                Next();
            }

            // Unnamed constraints get a name unique in the database, as SQL Server gives them.
            var prefix = constraint.Type == "PRIMARY KEY" ? "PK" : constraint.Type == "UNIQUE" ? "UQ" : "FK";
            // The suffix here is one more than the number of constraints parsed so far, written as
            // 16 hex digits, so the third constraint ends in 0000000000000003; it is not the
            // suffix SQL Server would generate.
            constraint.Name = name ?? prefix + "__" + table.Name + "__" + (Constraints.Count + 1).ToString("X16");
            if (Constraints.Any(c => Names.Equals(c.Name, constraint.Name)))
                throw new InvalidDataException("There is already an object named '" + constraint.Name + "' in the database.");
            if (constraint.Type == "PRIMARY KEY")
                foreach (var keyColumn in table.Columns.Where(c => constraint.Columns.Contains(c.Name, Names)))
                    keyColumn.IsNullable = false;
            Constraints.Add(constraint);
        }

        /// <summary>
        /// A foreign key references the primary key, or the unique constraint on the columns it names.
        /// </summary>
        private void ResolveReference(KeyConstraint foreignKey)
        {
            var table = FindTable(foreignKey.ReferencedTable);
            if (table == null)
                throw new InvalidDataException("Foreign key '" + foreignKey.Name + "' references invalid table '" + foreignKey.ReferencedTable + "'.");
            foreignKey.ReferencedTable = table.Name;
            var key = Constraints.FirstOrDefault(c => Names.Equals(c.Table, table.Name)
                && (foreignKey.ReferencedColumns.Count == 0
                    ? c.Type == "PRIMARY KEY"
                    : c.Type != "FOREIGN KEY" && c.Columns.Count == foreignKey.ReferencedColumns.Count
                      && c.Columns.All(k => foreignKey.ReferencedColumns.Contains(k, Names))));
            if (key == null)
                throw new InvalidDataException("There are no primary or candidate keys in the referenced table '" + table.Name
                    + "' that match the referencing column list in the foreign key '" + foreignKey.Name + "'.");
            foreignKey.UniqueConstraintName = key.Name;
        }

        /// <summary>CHARACTER_MAXIMUM_LENGTH: character and binary types only, -1 for max.</summary>
        private static int? MaximumLength(string dataType, int? length)
        {
            switch (dataType)
            {
                case "char": case "varchar": case "nchar": case "nvarchar": case "binary": case "varbinary":
                    return length ?? 1;
                case "text": case "image":
                    return int.MaxValue;
                case "ntext":
                    return int.MaxValue / 2;
                case "xml":
                    return -1;
                default:
                    return null;
            }
        }
    }
}
