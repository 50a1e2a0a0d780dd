/*
 * Runs the generator end to end. Each fact starts a server built from the shared schema script and
 * drives GenerateTemplate through a BackgroundWorker the same way Generate sets it up. It then
 * checks the files written under a temporary folder that belongs to that test. Output turns a
 * layer name plus a path into a location in that folder by adding the "Shop." project prefix, and
 * Dispose deletes the folder. The facts cover a run over selected tables, a run over all tables
 * with the site map, the ordered progress reports, and a connection to a port where nothing
 * listens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Effinator.Tasks;
using SqlServer;
using Xunit;

/// <summary>
/// Whole runs of GenerateTemplate, as the window's worker makes them, against the SQL Server
/// stand-in; each test starts its own server, so each has its own connection pool.
/// </summary>
public class EndToEndTests : IDisposable
{
    /// <summary>
    /// The script mixes column-level, table-level and named constraints, a foreign key with no
    /// column list, two self-references, a composite key, a table with no key and sysdiagrams, so
    /// the generated files show how each form is read.
    /// </summary>
    private const string Script = @"
CREATE TABLE Categories (
    CategoryId int IDENTITY(1,1) PRIMARY KEY,
    Description nvarchar(200) NOT NULL,
    Code nchar(4) NULL UNIQUE);
CREATE TABLE [dbo].[Suppliers] (
    [SupplierId] int NOT NULL,
    [CompanyName] nvarchar(100) NOT NULL,
    CONSTRAINT [PK_Suppliers] PRIMARY KEY CLUSTERED ([SupplierId] ASC));
CREATE TABLE Products (
    ProductId int NOT NULL PRIMARY KEY,
    Name nvarchar(100) NOT NULL,
    CategoryId int NOT NULL FOREIGN KEY REFERENCES Categories (CategoryId),
    SupplierId int NULL,
    Notes nvarchar(max),
    Price decimal(10, 2) NOT NULL DEFAULT (0),
    Discontinued bit NOT NULL,
    Added datetime NULL,
    FOREIGN KEY (SupplierId) REFERENCES Suppliers ON DELETE SET NULL);
CREATE TABLE Employees (
    EmployeeId int NOT NULL PRIMARY KEY,
    Name nvarchar(100) NOT NULL,
    ManagerId int NULL REFERENCES Employees (EmployeeId),
    MentorId int NULL REFERENCES Employees);
CREATE TABLE ProductSuppliers (
    ProductId int NOT NULL REFERENCES Products,
    SupplierId int NOT NULL REFERENCES Suppliers,
    PRIMARY KEY (ProductId, SupplierId));
CREATE TABLE AuditLogs (Message nvarchar(200) NOT NULL, Logged datetime2 NOT NULL);
CREATE TABLE sysdiagrams (diagram_id int PRIMARY KEY, name nvarchar(128));";

    /// <summary>
    /// xUnit creates a new class instance for each fact, so each run writes into its own folder.
    /// </summary>
    private readonly string _folder = Tables.NewFolder();

    public void Dispose()
    {
        // The delete is recursive because the generator writes nested project folders.
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void SelectedTablesGetTheirFilesFromTheSchema()
    {
        // Generate splits "Products; Suppliers" on ';' without trimming, so the second name keeps
        // its leading space, yet the Suppliers files are still expected.
        Generate(ConnectionString(), "Products; Suppliers", true, false);

        Assert.True(File.Exists(Output("Web", "Controllers", "Products", "ProductsController.cs")));
        Assert.True(File.Exists(Output("Web", "Controllers", "Queries", "Products", "IProductsQuery.cs")));
        Assert.True(File.Exists(Output("Web", "Controllers", "ViewModels", "Products", "ProductsForeignKeysViewModel.cs")));
        foreach (var view in new[] { "Index", "Create", "Edit", "Details", "Delete" })
            Assert.True(File.Exists(Output("Web", "Views", "Products", view + ".cshtml")));
        Assert.True(File.Exists(Output("Tasks", "Commands", "Products", "DeleteProductCommand.cs")));
        Assert.True(File.Exists(Output("Tasks", "CommandHandlers", "Products", "DeleteProductCommandHandler.cs")));
        Assert.True(File.Exists(Output("Infrastructure", "ExtendedRepositories", "Products", "IProductsRepository.cs")));
        Assert.True(File.Exists(Output("Infrastructure", "Repositories", "GenericRepository.cs")));
        Assert.True(File.Exists(Output("Web", "Controllers", "Suppliers", "SuppliersController.cs")));
        // Products references Categories, but Categories was not selected, so it gets no views of
        // its own.
        Assert.False(Directory.Exists(Output("Web", "Views", "Categories")));
        // siteMap was false, so no site map file is written.
        Assert.False(File.Exists(Output("Web", "Web.sitemap")));

        var viewModel = File.ReadAllText(Output("Web", "Controllers", "ViewModels", "Products", "ProductsViewModel.cs"));
        // Nullable int and datetime columns become int? and DateTime?, while the nullable
        // nvarchar(max) Notes column stays a plain string.
        foreach (var property in new[] { "int? ProductId", "string Name", "int CategoryId", "int? SupplierId", "string Notes", "decimal Price", "bool Discontinued", "DateTime? Added" })
            Assert.Contains("public " + property + " { get; set; }", viewModel);
        Assert.Contains("[MaxLength(100)]", viewModel);
        // The nvarchar(max) column comes through with length -1.
        Assert.Contains("[MaxLength(-1)]", viewModel);

        var query = File.ReadAllText(Output("Web", "Controllers", "Queries", "Products", "ProductsQuery.cs"));
        // Each dropdown's Value is the referenced table's key and its Text is a descriptive
        // column: Description for Categories and CompanyName for Suppliers.
        Assert.Contains("Value = x.CategoryId.ToString(), Text = x.Description}", query);
        Assert.Contains("Value = x.SupplierId.ToString(), Text = x.CompanyName}", query);

        var handler = File.ReadAllText(Output("Tasks", "CommandHandlers", "Products", "SaveOrUpdateProductCommandHandler.cs"));
        // The required foreign key is loaded directly, and the nullable SupplierId key is guarded
        // by a null check.
        Assert.Contains("product.Category = _categoryRepository.Get(command.CategoryId);", handler);
        Assert.Contains("if (command.SupplierId != null)", handler);
        Assert.Contains("product.Notes = command.Notes;", handler);
    }

    [Fact]
    public void AllTablesGetTheirFilesAndTheSiteMap()
    {
        // With selected set to false the tables argument is ignored and Start(siteMap) takes every
        // table.
        Generate(ConnectionString(), null, false, true);

        // AuditLogs has no primary key but still gets a controller, and sysdiagrams is left out of
        // this list.
        foreach (var table in new[] { "AuditLogs", "Categories", "Employees", "Products", "ProductSuppliers", "Suppliers" })
            Assert.True(File.Exists(Output("Web", "Controllers", table, table + "Controller.cs")));
        var query = File.ReadAllText(Output("Web", "Controllers", "Queries", "Employees", "EmployeesQuery.cs"));
        // Employees refers to itself twice, through ManagerId and MentorId. The repository field
        // and the constructor parameter must each appear once, and both dropdown lists share them.
        Assert.Single(Regex.Matches(query, @"IGenericRepository<Employee> _employeesRepository;"));
        Assert.Single(Regex.Matches(query, @"IGenericRepository<Employee> employeesRepository"));
        foreach (var list in new[] { "Managers", "Mentors" })
            Assert.Contains(list + " = (from x in _employeesRepository.GetAll() select new SelectListItem {Value = x.EmployeeId.ToString(), Text = x.Name}).ToList(),", query);
        var handler = File.ReadAllText(Output("Tasks", "CommandHandlers", "Employees", "SaveOrUpdateEmployeeCommandHandler.cs"));
        Assert.Single(Regex.Matches(handler, @"IGenericRepository<Employee> _employeeRepository;"));
        Assert.Single(Regex.Matches(handler, @"IGenericRepository<Employee> employeeRepository"));
        // With the composite key, the handler decides between loading and creating a row by
        // testing ProductId.HasValue.
        Assert.Contains("var productSupplier = command.ProductId.HasValue", File.ReadAllText(Output("Tasks", "CommandHandlers", "ProductSuppliers", "SaveOrUpdateProductSupplierCommandHandler.cs")));
        handler = File.ReadAllText(Output("Tasks", "CommandHandlers", "AuditLogs", "SaveOrUpdateAuditLogCommandHandler.cs"));
        // AuditLogs has no key, so the handler always creates a new entity and only copies values
        // from the command onto it.
        Assert.Contains("var auditLog = new AuditLog();", handler);
        Assert.Contains("auditLog.Logged = command.Logged;", handler);
        Assert.DoesNotContain("command.Logged = ", handler);
        // sysdiagrams gets neither views nor a site map entry.
        Assert.False(Directory.Exists(Output("Web", "Views", "sysdiagrams")));
        var siteMap = File.ReadAllText(Output("Web", "Web.sitemap"));
        // Site map titles use the singular name, and controller names use the plural.
        Assert.Contains("<siteMapNode title=\"Category\" controller=\"Categories\" action=\"Index\" />", siteMap);
        Assert.Contains("<siteMapNode title=\"Product\" controller=\"Products\" action=\"Index\" />", siteMap);
        Assert.Contains("<siteMapNode title=\"Supplier\" controller=\"Suppliers\" action=\"Index\" />", siteMap);
        Assert.DoesNotContain("sysdiagram", siteMap);
    }

    [Fact]
    public void ProgressIsReportedStepByStepToCompleted()
    {
        // With one table each step advances by 10, from 0 to 100. The site map step reports that
        // it is skipped because siteMap is false.
        var reports = Generate(ConnectionString(), "Suppliers", true, false);

        Assert.Equal(new[]
        {
            "0 Analyzing your database", "10 Generating Framework Layer", "20 Generating Controller for Suppliers",
            "30 Generating Query for Suppliers", "40 Generating View Model for Suppliers", "50 Generating View for Suppliers",
            "60 Generating Command for Suppliers", "70 Generating Command Handler for Suppliers",
            "80 Generating Repository for Suppliers", "90 Skipping Sitemap", "100 Completed"
        }, reports);
    }

    [Fact]
    public void ANamedServerThatDoesNotAnswerGivesTheSqlException()
    {
        // Binding to port 0 makes the operating system pick a free port. The listener is then
        // stopped, so the port is known but nothing answers on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // The short Connect Timeout keeps the failed connect brief. The SqlException must reach
        // the caller and not be caught inside the generator.
        Assert.Throws<SqlException>(() => Generate("Data Source=127.0.0.1," + port + ";Initial Catalog=Shop;User ID=sa;Password=x;Connect Timeout=2", null, false, true));
        // The failure happens before any output is written, so the folder stays empty.
        Assert.Empty(Directory.GetFileSystemEntries(_folder));
    }

    private static string ConnectionString()
    {
        // A new server per call means a new port, and so a different connection string. ADO.NET
        // keeps a separate pool for each distinct connection string.
        var server = new TdsServer(Schema.Parse(Script), 0);
        // A small pool, so that a run which keeps its connections open runs out of them.
        return "Data Source=127.0.0.1," + server.Port + ";Initial Catalog=Shop;User ID=sa;Password=x;Max Pool Size=5;Connect Timeout=5";
    }

    private string Output(params string[] path)
    {
        // This changes the caller's array in place. The first segment gets the "Shop." prefix to
        // match the project name that Generate passes to the generator.
        path[0] = "Shop." + path[0];
        return Path.Combine(_folder, Path.Combine(path));
    }

    /// <summary>
    /// What MainWindow's DoWork does with the window's entries.
    /// </summary>
    private List<string> Generate(string connectionString, string tables, bool selected, bool siteMap)
    {
        // WorkerReportsProgress must be true, or the worker's ReportProgress throws.
        var worker = new BackgroundWorker { WorkerReportsProgress = true };
        var reports = new List<string>();
        // Each report is recorded as "percentage state", the form the progress test compares
        // against.
        worker.ProgressChanged += (sender, e) => reports.Add(e.ProgressPercentage + " " + e.UserState);
        // RunWorkerAsync is never called, and Start runs on the test thread, so exceptions surface
        // directly in the test.
        var generator = new GenerateTemplate(connectionString, "Shop", _folder, worker);
        // The selected branch splits on ',' and ';' without trimming or dropping empty entries.
        if (selected)
            generator.Start(tables.Split(new[] { ',', ';' }), siteMap);
        else
            generator.Start(siteMap);
        return reports;
    }
}
