/*
 * Holds one database column's name, nullability, .NET and SQL type names, constraint type,
 * optional length and the table it refers to.
 */
namespace Effinator.Domain
{
    public class Column
    {
        public string Name { get; set; }
        public bool IsNullable { get; set; }
        public string DataType { get; set; }
        public string SqlDataType { get; set; }
        public string ConstraintType { get; set; }
        public Table ReferringTable { get; set; }
        public int? Length { get; set; }
    }
}
