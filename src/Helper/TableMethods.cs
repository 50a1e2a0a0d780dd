using System.Linq;
using Effinator.Domain;

namespace Effinator.Helper
{
    public static class TableMethods
    {
        /// <summary>
        /// Exact "Name" wins, then exact "Description", then the IsName and IsDescription matches,
        /// first column in each pass. With no match it still returns "Name", so callers always get
        /// a value.
        /// </summary>
        public static string GetTablePrimaryKeyDescriptor(Table table)
        {
            var descColumn = table.Columns.Where(x => x.Name == "Name").FirstOrDefault();

            if (descColumn != null) return descColumn.Name;

            descColumn = table.Columns.Where(x => x.Name == "Description").FirstOrDefault();

            if (descColumn != null) return descColumn.Name;

            descColumn = table.Columns.Where(x => x.Name.IsName()).FirstOrDefault();

            if (descColumn != null) return descColumn.Name;

            descColumn = table.Columns.Where(x => x.Name.IsDescription()).FirstOrDefault();

            if (descColumn != null) return descColumn.Name;
            
            return "Name";
        }

        /// <summary>
        /// Whether the column's view model property gets "?". Primary keys are nullable, which lets
        /// a new item be posted without an id, and so are other nullable columns, except string,
        /// byte[] and object, because "?" is not valid on reference types.
        /// </summary>
        public static bool HasNullableProperty(Column column)
        {
            return (column.IsNullable || column.ConstraintType == "PRIMARY KEY")
                   && column.DataType != "byte[]" && column.DataType != "string" && column.DataType != "object";
        }
    }
}
