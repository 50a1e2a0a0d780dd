/*
 * Reads base tables other than sysdiagrams from SQL Server's INFORMATION_SCHEMA and builds a Table
 * with its columns for all of them, for a named set, or for one name. Every path ends in Get,
 * which caches each Table by name and hands itself to DatabaseColumns. Foreign-key columns there
 * call Get again for the tables they refer to, so one instance shares a single graph of Table
 * objects across all its calls.
 */
using System.Collections.Generic;
using System.Data.Entity.Design.PluralizationServices;
using System.Data.SqlClient;
using System.Globalization;
using Effinator.Domain;

namespace Effinator.Queries
{
    public class DatabaseTable
    {
        private readonly PluralizationService _pluralizationService = PluralizationService.CreateService(CultureInfo.GetCultureInfo("en"));

        // Tables read or being read by Get, so that each table is read once: a table listed and
        // also referred to, a foreign key to the table itself, or a cycle of tables, which would
        // otherwise be read without end.
        private readonly Dictionary<string, Table> _tables = new Dictionary<string, Table>();

        public DatabaseTable(string databaseConnectionString)
        {
            DatabaseConnectionString = databaseConnectionString;
        }

        public string DatabaseConnectionString { get; set; }

        public IList<Table> GetAll()
        {
            using (var conn = new SqlConnection(DatabaseConnectionString))
            {
                var tables = new List<Table>();
                conn.Open();
                var select = new SqlCommand("SELECT TABLE_NAME from INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE' and TABLE_NAME <> 'sysdiagrams' ORDER BY TABLE_NAME", conn);

                using (var reader = select.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Get opens its own connection, so this reader stays open meanwhile; a
                        // table already reached through another table's foreign key comes back
                        // from the cache.
                        tables.Add(Get(reader[0].ToString()));
                    }
                }

                return tables;
            }
        }

        public IList<Table> GetByTableNames(string[] tableNames)
        {
            using (var conn = new SqlConnection(DatabaseConnectionString))
            {
                var tables = new List<Table>();

                var namesBuilder = new System.Text.StringBuilder();
                var parameters = new List<SqlParameter>();
                foreach (var tableName in tableNames)
                {
                    // For { "Orders", " Items " } this builds @TableName0,@TableName1 with the
                    // trimmed values Orders and Items.
                    var parameterName = "@TableName" + parameters.Count;
                    namesBuilder.Append(parameterName);
                    namesBuilder.Append(",");
                    parameters.Add(new SqlParameter(parameterName, tableName.Trim()));
                }

                namesBuilder.Remove(namesBuilder.ToString().Length - 1, 1);
                conn.Open();
                // Names that are not base tables are left out, and the result is ordered by name,
                // not by the order given.
                var select = new SqlCommand("SELECT TABLE_NAME from INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE' and TABLE_NAME <> 'sysdiagrams' AND TABLE_NAME IN (" +
                    namesBuilder + ") ORDER BY TABLE_NAME", conn);
                select.Parameters.AddRange(parameters.ToArray());

                using (var reader = select.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tables.Add(Get(reader[0].ToString()));
                    }
                }

                return tables;
            }
        }

        public Table Get(string tableName)
        {
            Table table;
            if (_tables.TryGetValue(tableName ?? string.Empty, out table)) return table;
            table = new Table();
            // The entry goes in before the columns are read, so a nested Get for this same name
            // returns this same object, which gets its columns once this outer call finishes.
            _tables[tableName ?? string.Empty] = table;
            using (var conn = new SqlConnection(DatabaseConnectionString))
            {
                conn.Open();
                var select = new SqlCommand("SELECT TABLE_NAME from INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE' and TABLE_NAME <> 'sysdiagrams' AND TABLE_NAME = @TableName", conn);
                select.Parameters.AddWithValue("@TableName", tableName ?? string.Empty);

                using (var reader = select.ExecuteReader())
                {
                    // If no base table has this name the loop doesn't run and the cached Table is
                    // returned with no Name or Columns.
                    while (reader.Read())
                    {
                        var databaseColumn = new DatabaseColumns();

                        if (_pluralizationService.IsPlural(reader[0].ToString()))
                        {
                            _pluralizationService.Singularize(reader[0].ToString());
                        }
                        databaseColumn.DatabaseConnectionString = DatabaseConnectionString;
                        databaseColumn.DatabaseTable = this;
                        // Name is set before GetBy, which filters its query by table.Name.
                        table.Name = tableName;
                        // Each nested Get opens another connection while this reader is open, so
                        // the number open at once grows with the length of the foreign-key chain.
                        table.Columns = databaseColumn.GetBy(table);
                    }
                }
            }

            return table;
        }
    }
}
