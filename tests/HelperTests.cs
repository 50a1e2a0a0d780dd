/*
 * Tests the string and schema helpers the generators rely on: naming extensions, the choice of
 * descriptor column, and the mapping from SQL types to C# types. Pluralization runs under the
 * invariant culture so the results do not depend on the machine.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using Effinator.Domain;
using Effinator.Helper;
using Effinator.Queries;
using Xunit;

public class HelperTests
{
    [Fact]
    public void ToSingularAndToPluralTurnEnglishTableNamesOnAMachineOfAnyCulture()
    {
        // The work runs on a separate thread whose CurrentCulture is invariant, and Join waits for
        // it before the assertion reads the result.
        string[] turned = null;
        var thread = new Thread(() => turned = new[] { "Categories".ToSingular(), "Category".ToSingular(), "Category".ToPlural(), "Orders".ToPlural(), "Person".ToPlural() });
        thread.CurrentCulture = CultureInfo.InvariantCulture;
        thread.Start();
        thread.Join();

        // "Orders" is already plural and stays unchanged, while "Person" takes the irregular
        // plural "People".
        Assert.Equal(new[] { "Category", "Category", "Categories", "Orders", "People" }, turned);
    }

    [Fact]
    public void NameRulesShapeColumnNames()
    {
        Assert.Equal("Category", "CategoryId".ToRelativeName());
        // Only the exact "Id" suffix is removed, so "CategoryID" stays as it is.
        Assert.Equal("CategoryID", "CategoryID".ToRelativeName());
        Assert.Equal("orderLines", "OrderLines".ToVariableCase());
        Assert.Equal("First Name", "FirstName".SplitCamelCase());
        // Every capital letter starts a new word, so the acronym is split letter by letter.
        Assert.Equal("H T M L Code", "HTMLCode".ToProperName());
        Assert.Equal("Order Line", "Order Line".ToProperName());
        // Input that is only whitespace yields an empty string.
        Assert.Equal(string.Empty, " ".ToProperName());
        Assert.True("CompanyName".IsName());
        Assert.False("Id".IsName());
        Assert.True("LongDescription".IsDescription());
    }

    [Fact]
    public void PrimaryKeyDescriptorTakesTheFirstColumnOfTheFirstPassThatMatches()
    {
        // The passes in order are an exact "Name", an exact "Description", any name ending in
        // Name, any ending in Description, then the default "Name". For example, ShortDescription
        // loses to CompanyName, and a table with only Id and Qty still gives "Name".
        Assert.Equal("Name", Descriptor("Id", "ProductName", "Description", "Name"));
        Assert.Equal("Description", Descriptor("Id", "ProductName", "Description"));
        Assert.Equal("CompanyName", Descriptor("Id", "ShortDescription", "CompanyName", "TradeName"));
        Assert.Equal("LongDescription", Descriptor("Id", "Qty", "LongDescription", "ShortDescription"));
        Assert.Equal("Name", Descriptor("Id", "Qty"));
    }

    [Fact]
    public void TypeConvertMapsSqlTypesToCSharpTypes()
    {
        // xml and geography both fall back to string.
        var sqlTypes = new[] { "int", "bigint", "smallint", "bit", "nvarchar", "datetime", "datetime2", "decimal", "float", "real", "uniqueidentifier", "varbinary", "xml", "geography" };
        var expected = new[] { "int", "long", "short", "bool", "string", "DateTime", "DateTime", "decimal", "double", "float", "Guid", "byte[]", "string", "string" };

        Assert.Equal(expected, sqlTypes.Select(TypeConvert.ToDotNet));
    }

    private static string Descriptor(params string[] columnNames)
    {
        // Only the column names are set, and every other Column field keeps its default value.
        var table = new Table { Name = "Things", Columns = columnNames.Select(n => new Column { Name = n }).ToList() };
        return TableMethods.GetTablePrimaryKeyDescriptor(table);
    }
}
