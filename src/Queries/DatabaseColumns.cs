/*
 * Reads one table's columns from SQL Server's INFORMATION_SCHEMA views and turns each row into a
 * Column, with its nullability, SQL and .NET type names, constraint type, length and the table its
 * foreign key refers to. GetBy needs DatabaseConnectionString and DatabaseTable set first.
 * DatabaseTable.Get sets both and passes itself, and GetBy calls back into it for each row, so
 * reading one table recurses through the tables it refers to.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Effinator.Domain;

namespace Effinator.Queries
{
    public class DatabaseColumns
    {
        public string DatabaseConnectionString { get; set; }

        /// <summary>
        /// Reads the tables that the foreign keys refer to, sharing those it has already read.
        /// </summary>
        public DatabaseTable DatabaseTable { get; set; }

        public IList<Column> GetBy(Table table)
        {
            using (var conn = new SqlConnection(DatabaseConnectionString))
            {
                var columns = new List<Column>();
                conn.Open();
                // The joins start from every column of the table and attach any constraint on it
                // (CST). For a foreign key they also attach the table that holds the referenced
                // unique key (KCU). GROUP BY folds repeated rows together, but a column in two
                // constraints, such as a primary key that is also a foreign key, still yields one
                // row for each and so two Column entries.
                var select = new SqlCommand(
                                   @"SELECT 
                                 COL.COLUMN_NAME, 
                                 COL.IS_NULLABLE, 
                                 COL.DATA_TYPE, 
                                 CST.CONSTRAINT_TYPE,
                                 KCU.TABLE_NAME AS REFERENTIAL_TABLE_SOURCE,
                                 COL.CHARACTER_MAXIMUM_LENGTH
                                 FROM 
                                 INFORMATION_SCHEMA.KEY_COLUMN_USAGE KCU
                                 INNER JOIN 
                                 INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS RCN
                                 ON KCU.CONSTRAINT_NAME = RCN.UNIQUE_CONSTRAINT_NAME 
                                 RIGHT OUTER JOIN 
                                 INFORMATION_SCHEMA.KEY_COLUMN_USAGE KCU2
                                 INNER JOIN 
                                 INFORMATION_SCHEMA.TABLE_CONSTRAINTS CST
                                 ON KCU2.CONSTRAINT_NAME = CST.CONSTRAINT_NAME 
                                 AND KCU2.TABLE_NAME = CST.TABLE_NAME 
                                 ON RCN.CONSTRAINT_NAME = KCU2.CONSTRAINT_NAME 
                                 RIGHT OUTER JOIN 
                                 INFORMATION_SCHEMA.COLUMNS COL
                                 ON KCU2.TABLE_NAME = COL.TABLE_NAME 
                                 AND KCU2.COLUMN_NAME = COL.COLUMN_NAME
                                 WHERE 
                                 COL.TABLE_NAME = @TableName  GROUP BY  COL.COLUMN_NAME, 
                                 COL.IS_NULLABLE, 
                                 COL.DATA_TYPE, 
                                 CST.CONSTRAINT_TYPE,
                                 KCU.TABLE_NAME, 
								 COL.ORDINAL_POSITION,
                                 COL.CHARACTER_MAXIMUM_LENGTH
                                 ORDER BY 
                                 COL.ORDINAL_POSITION", conn);
                select.Parameters.AddWithValue("@TableName", table.Name ?? string.Empty);

                using (var reader = select.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var column = new Column();
                        column.Name = reader[0].ToString();

                        // IS_NULLABLE holds YES or NO; anything other than YES counts as not
                        // nullable.
                        if (reader[1].ToString() == "YES")
                        {
                            column.IsNullable = true;
                        }
                        else
                        {
                            column.IsNullable = false;
                        }

                        column.SqlDataType = reader[2].ToString();
                        column.DataType = TypeConvert.ToDotNet(reader[2].ToString());
                        column.ConstraintType = reader[3].ToString();

                        // A column with no foreign key reads DBNull, whose text is empty, so Get
                        // returns the Table cached under the empty name, whose Name and Columns
                        // stay unset when no base table has that name.
                        column.ReferringTable = DatabaseTable.Get(reader[4].ToString());

                        // CHARACTER_MAXIMUM_LENGTH is NULL for types without a character length,
                        // such as int, which reads as an empty string and becomes null; otherwise,
                        // e.g. 50 for nvarchar(50), it is parsed.
                        column.Length = reader[5].ToString() == "" ? (int?)null : int.Parse(reader[5].ToString());
                        columns.Add(column);
                    }
                }

                return columns;
            }
        }
    }
}
