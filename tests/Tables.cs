/*
 * Builds in-memory Table and Column objects for the generator tests, plus temporary output folders
 * and a helper to read the files back. Products refers to Categories and to its own local
 * Suppliers table, so one call gives a table with both a required and an optional foreign key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Effinator.Domain;
using Effinator.Queries;

/// <summary>
/// Tables as DatabaseColumns loads them, and output folders, for the generator tests.
/// </summary>
internal static class Tables
{
    public static Column Column(string name, string sqlType, bool nullable = false, string constraint = "", Table referringTable = null, int? length = null)
    {
        return new Column
        {
            Name = name, SqlDataType = sqlType, DataType = TypeConvert.ToDotNet(sqlType), IsNullable = nullable,
            ConstraintType = constraint, ReferringTable = referringTable ?? new Table(), Length = length
        };
    }

    public static Table Categories()
    {
        return new Table
        {
            Name = "Categories",
            Columns = new List<Column> { Column("CategoryId", "int", constraint: "PRIMARY KEY"), Column("Description", "nvarchar", length: 200) }
        };
    }

    /// <summary>A primary key, a non-null and a nullable foreign key, and a nullable string.</summary>
    public static Table Products()
    {
        // This Suppliers table is reachable only through the SupplierId column of the Products
        // table returned below.
        var suppliers = new Table
        {
            Name = "Suppliers",
            Columns = new List<Column> { Column("SupplierId", "int", constraint: "PRIMARY KEY"), Column("CompanyName", "nvarchar", length: 100) }
        };
        return new Table
        {
            Name = "Products",
            Columns = new List<Column>
            {
                Column("ProductId", "int", constraint: "PRIMARY KEY"),
                Column("Name", "nvarchar", length: 100),
                Column("CategoryId", "int", constraint: "FOREIGN KEY", referringTable: Categories()),
                Column("SupplierId", "int", true, "FOREIGN KEY", suppliers),
                Column("Notes", "nvarchar", true, length: -1),
                Column("Price", "decimal")
            }
        };
    }

    public static string NewFolder()
    {
        // The GUID in "N" format has no hyphens and gives each call a new folder name under the
        // temp directory.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "effinator-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    public static string Read(string folder, params string[] path)
    {
        // The path segments are joined first and then placed under the folder.
        return File.ReadAllText(Path.Combine(folder, Path.Combine(path)));
    }
}
