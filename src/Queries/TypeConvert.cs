/*
 * Maps a SQL Server type name, as INFORMATION_SCHEMA gives it, to the C# type name as text, such
 * as "bigint" to "long".
 */
namespace Effinator.Queries
{
    public class TypeConvert
    {
        public static string ToDotNet(string sqlDataType)
        {
            // Any name not listed keeps this default, e.g. "geography" gives "string"; the match
            // is exact and case-sensitive, so "INT" also gives "string".
            var result = "string";

            // The tests are separate ifs rather than else-ifs, but at most one can match since
            // every listed name is distinct.
            if (sqlDataType == "bigint") result = "long";
            if (sqlDataType == "binary") result = "byte[]";
            if (sqlDataType == "bit") result = "bool";
            if (sqlDataType == "char") result = "string";
            if (sqlDataType == "date") result = "DateTime";
            if (sqlDataType == "datetime") result = "DateTime";
            if (sqlDataType == "datetime2") result = "DateTime";
            if (sqlDataType == "datetimeoffset") result = "DateTimeOffset";
            if (sqlDataType == "decimal") result = "decimal";
            // SQL float defaults to 8 bytes and so maps to double, while real is 4 bytes and maps
            // to float.
            if (sqlDataType == "float") result = "double";
            if (sqlDataType == "image") result = "byte[]";
            if (sqlDataType == "int") result = "int";
            if (sqlDataType == "money") result = "decimal";
            if (sqlDataType == "nchar") result = "string";
            if (sqlDataType == "ntext") result = "string";
            if (sqlDataType == "numeric") result = "decimal";
            if (sqlDataType == "nvarchar") result = "string";
            if (sqlDataType == "real") result = "float";
            if (sqlDataType == "rowversion") result = "byte[]";
            if (sqlDataType == "smalldatetime") result = "DateTime";
            if (sqlDataType == "smallint") result = "short";
            if (sqlDataType == "smallmoney") result = "decimal";
            if (sqlDataType == "sql_variant") result = "object";
            if (sqlDataType == "text") result = "string";
            if (sqlDataType == "time") result = "TimeSpan";
            // timestamp is a synonym for rowversion and maps the same way.
            if (sqlDataType == "timestamp") result = "byte[]";
            if (sqlDataType == "tinyint") result = "byte";
            if (sqlDataType == "uniqueidentifier") result = "Guid";
            if (sqlDataType == "varbinary") result = "byte[]";
            if (sqlDataType == "varchar") result = "string";
            if (sqlDataType == "xml") result = "string";

            return result;
        }
    }
}
