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
    }
}
