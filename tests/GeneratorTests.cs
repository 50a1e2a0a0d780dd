/*
 * Runs each generator object on its own against hand-built tables from Tables, without a database,
 * and checks the text of the files it writes. Every object gets the project name "Shop" and the
 * output folder, and writes under folders named "Shop." plus the layer. Fixed lines are checked
 * with Contains. Where generated whitespace and line breaks may vary, regexes with \s* between
 * tokens are used instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Effinator.Domain;
using Effinator.Tasks.Commands;
using Xunit;

public class GeneratorTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each fact, so each test has its own output folder.
    /// </summary>
    private readonly string _folder = Tables.NewFolder();

    public void Dispose()
    {
        // The delete is recursive because the generators create nested folders.
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void GenericObjectWritesTheFrameworkLayerIntoItsFolders()
    {
        // GenericObject takes no table, because the framework layer is the same for any schema.
        new GenericObject("Shop", _folder).Generate();

        // The interfaces folder path is shared by three of the files read below.
        var interfaces = new[] { "Shop.Infrastructure", "Repositories", "Interfaces" };
        var repository = Tables.Read(_folder, Path.Combine(interfaces), "IGenericRepository.cs");
        Assert.Contains("namespace Shop.Infrastructure.Repositories.Interfaces", repository);
        Assert.Contains("public interface IGenericRepository<T>", repository);
        foreach (var member in new[] { "T Get(int id);", "IEnumerable<T> GetAll();", "void AddOrUpdate(T entity);", "void Delete(T entity);" })
            Assert.Contains(member, repository);
        Assert.Contains("void Commit();", Tables.Read(_folder, Path.Combine(interfaces), "IUnitOfWork.cs"));
        Assert.Contains("public interface IDatabaseFactory", Tables.Read(_folder, Path.Combine(interfaces), "IDatabaseFactory.cs"));

        var implementation = Tables.Read(_folder, "Shop.Infrastructure", "Repositories", "GenericRepository.cs");
        Assert.Contains("namespace Shop.Infrastructure.Repositories", implementation);
        Assert.Contains("public class GenericRepository<T> : IGenericRepository<T>", implementation);
        Assert.Contains("public GenericRepository(IDatabaseFactory databaseFactory)", implementation);
        // The repository reaches entity sets through the data context's generic Set<T>.
        Assert.Contains("DataContext.Set<T>()", implementation);
        Assert.Contains("public class UnitOfWork : IUnitOfWork", Tables.Read(_folder, "Shop.Infrastructure", "Repositories", "UnitOfWork.cs"));
        Assert.Contains("public class DatabaseFactory<TContext> : IDatabaseFactory", Tables.Read(_folder, "Shop.Infrastructure", "Repositories", "DatabaseFactory.cs"));

        var result = Tables.Read(_folder, "Shop.Tasks", "Base", "CommandResult.cs");
        Assert.Contains("namespace Shop.Tasks.Base", result);
        Assert.Contains("public CommandResult(bool success)", result);
        var handler = Tables.Read(_folder, "Shop.Tasks", "Base", "Interface", "ICommandHandler.cs");
        Assert.Contains("namespace Shop.Tasks.Base.Interface", handler);
        Assert.Contains("ICommandResult Execute(TCommand command);", handler);
        Assert.Contains("public interface ICommandResult", Tables.Read(_folder, "Shop.Tasks", "Base", "Interface", "ICommandResult.cs"));
    }

    [Fact]
    public void ControllerObjectJoinsTheQueryHandlersAndViewsOfATable()
    {
        // Products has two foreign keys, so its controller must also request the foreign-key view
        // model.
        new ControllerObject(Tables.Products(), "Shop", _folder).Generate();

        var controller = Tables.Read(_folder, "Shop.Web", "Controllers", "Products", "ProductsController.cs");
        Assert.Contains("namespace Shop.Web.Controllers", controller);
        Assert.Contains("public class ProductsController : Controller", controller);
        // The regex allows line breaks between the parameters. The order is fixed: query first,
        // then the save-or-update handler, then the delete handler.
        Assert.Matches(@"public ProductsController\(\s*IProductsQuery productsQuery,\s*"
                       + @"ICommandHandler<SaveOrUpdateProductCommand> saveOrUpdateProductCommandHandler,\s*"
                       + @"ICommandHandler<DeleteProductCommand> deleteProductCommandHandler\)", controller);
        Assert.Contains("public ActionResult Index()", controller);
        Assert.Contains("return View(_productsQuery.GetAll());", controller);
        // The Details, Edit and Delete GET actions share one body, which returns HttpNotFound when
        // the query finds no row for the id.
        foreach (var action in new[] { "Details", "Edit", "Delete" })
            Assert.Matches("public ActionResult " + action + @"\(int id\)\s*\{\s*var viewModel = _productsQuery\.Get\(id\);\s*"
                           + @"if \(viewModel == null\) return HttpNotFound\(\);\s*return View\(viewModel\);", controller);
        Assert.Matches(@"public ActionResult Create\(\)\s*\{\s*var viewModel = new ProductsViewModel\(\);\s*"
                       + @"viewModel\.ProductsForeignKeysViewModel = _productsQuery\.GetForeignKeysViewModel\(\);\s*return View\(viewModel\);", controller);
        foreach (var action in new[] { "Create", "Edit" })
            Assert.Matches(@"\[HttpPost, ValidateAntiForgeryToken\]\s*public ActionResult " + action
                           + @"\(ProductsViewModel viewModel\)\s*\{\s*return SaveOrUpdate\(viewModel\);", controller);
        // Every column is copied into the command, with a trailing comma before the brace. When
        // validation fails, the foreign-key lists are rebuilt before the form is shown again.
        Assert.Matches(@"if \(ModelState\.IsValid\)\s*\{\s*var command = new SaveOrUpdateProductCommand\s*\{\s*ProductId = viewModel\.ProductId,\s*"
                       + @"Name = viewModel\.Name,\s*CategoryId = viewModel\.CategoryId,\s*SupplierId = viewModel\.SupplierId,\s*"
                       + @"Notes = viewModel\.Notes,\s*Price = viewModel\.Price,\s*\};\s*_saveOrUpdateProductCommandHandler\.Execute\(command\);\s*"
                       + @"return RedirectToAction\(""Index""\);\s*\}\s*viewModel\.ProductsForeignKeysViewModel = _productsQuery\.GetForeignKeysViewModel\(\);\s*"
                       + @"return View\(viewModel\);", controller);
        // ActionName("Delete") maps this POST action to the Delete URL even though its C# name is
        // DeleteConfirmed.
        Assert.Matches(@"\[HttpPost, ActionName\(""Delete""\), ValidateAntiForgeryToken\]\s*public ActionResult DeleteConfirmed\(int id\)\s*\{\s*"
                       + @"_deleteProductCommandHandler\.Execute\(new DeleteProductCommand \{ ProductId = id \}\);\s*return RedirectToAction\(""Index""\);", controller);
    }

    [Fact]
    public void ControllerObjectOfATableWithoutForeignKeysDoesNotAskForThem()
    {
        // Categories has no foreign-key column, so neither Create nor SaveOrUpdate should fetch
        // dropdown lists.
        new ControllerObject(Tables.Categories(), "Shop", _folder).Generate();

        var controller = Tables.Read(_folder, "Shop.Web", "Controllers", "Categories", "CategoriesController.cs");
        Assert.Contains("var viewModel = new CategoriesViewModel();", controller);
        Assert.DoesNotContain("GetForeignKeysViewModel", controller);
    }

    [Fact]
    public void CommandObjectWritesTheCommandsThatTheHandlersTake()
    {
        new CommandObject(Tables.Products(), "Shop", _folder).Generate();

        var delete = Tables.Read(_folder, "Shop.Tasks", "Commands", "Products", "DeleteProductCommand.cs");
        Assert.Contains("namespace Shop.Tasks.Commands.Products", delete);
        Assert.Contains("public class DeleteProductCommand", delete);
        // The delete command carries only the key, as a non-nullable int.
        Assert.Contains("public int ProductId { get; set; }", delete);

        var saveOrUpdate = Tables.Read(_folder, "Shop.Tasks", "Commands", "Products", "SaveOrUpdateProductCommand.cs");
        Assert.Contains("namespace Shop.Tasks.Commands.Products", saveOrUpdate);
        Assert.Contains("public class SaveOrUpdateProductCommand", saveOrUpdate);
        // The regex captures the type and name of every auto-property in the order they are
        // written.
        var properties = Regex.Matches(saveOrUpdate, @"public (\S+) (\w+) \{ get; set; \}");
        // The key becomes int? while the required CategoryId stays int, and each column appears
        // once, in table order.
        Assert.Equal(new[] { "int? ProductId", "string Name", "int CategoryId", "int? SupplierId", "string Notes", "decimal Price" },
            properties.Cast<Match>().Select(m => m.Groups[1].Value + " " + m.Groups[2].Value));
    }

    [Fact]
    public void ViewModelRequiresOnlyTheColumnsThatAreNotNullable()
    {
        new ViewModelObject(Tables.Products(), "Shop", _folder).Generate();

        var viewModel = Tables.Read(_folder, "Shop.Web", "Controllers", "ViewModels", "Products", "ProductsViewModel.cs");
        // [Required] goes only on non-nullable columns, such as Name and Price here.
        Assert.Matches(@"\[Required\]\s*public string Name ", viewModel);
        Assert.Matches(@"\[Required\]\s*public decimal Price ", viewModel);
        // The nullable SupplierId is typed int? and must not be marked [Required].
        Assert.Matches(@"public int\? SupplierId ", viewModel);
        Assert.DoesNotMatch(@"\[Required\]\s*public string Notes ", viewModel);
        Assert.DoesNotMatch(@"\[Required\]\s*public int\? SupplierId ", viewModel);
    }

    [Fact]
    public void ViewModelMarksOnlyValueTypesNullable()
    {
        // All three columns map to reference types: an nchar key, a nullable varbinary and a
        // nullable sql_variant.
        var countries = new Table
        {
            Name = "Countries",
            Columns = new List<Column> { Tables.Column("Code", "nchar", constraint: "PRIMARY KEY", length: 2), Tables.Column("Flag", "varbinary", true), Tables.Column("Extra", "sql_variant", true) }
        };
        new ViewModelObject(countries, "Shop", _folder).Generate();

        var viewModel = Tables.Read(_folder, "Shop.Web", "Controllers", "ViewModels", "Countries", "CountriesViewModel.cs");
        Assert.Matches(@"\[Required\]\s*public string Code ", viewModel);
        // The nullable varbinary stays byte[] with no '?', since an array can already hold null.
        Assert.Contains("public byte[] Flag ", viewModel);
        // sql_variant maps to object.
        Assert.Contains("public object Extra ", viewModel);
    }

    [Fact]
    public void QueryFillsTheDropDownsWithTheReferencedTablesDescriptor()
    {
        new QueryObject(Tables.Products(), "Shop", _folder).Generate();

        var query = Tables.Read(_folder, "Shop.Web", "Controllers", "Queries", "Products", "ProductsQuery.cs");
        // Each referenced table gets its own repository field, named from the plural of that
        // table.
        Assert.Contains("Categories = (from x in _categoriesRepository.GetAll() select new SelectListItem {Value = x.CategoryId.ToString(), Text = x.Description}).ToList(),", query);
        Assert.Contains("Suppliers = (from x in _suppliersRepository.GetAll() select new SelectListItem {Value = x.SupplierId.ToString(), Text = x.CompanyName}).ToList(),", query);
    }

    [Fact]
    public void DeletePageIsTitledDelete()
    {
        new ViewObject(Tables.Products(), "Shop", _folder).Generate();

        // The Delete view must set its own title and not reuse another view's.
        Assert.Contains("ViewBag.Title = \"Delete\";", Tables.Read(_folder, "Shop.Web", "Views", "Products", "Delete.cshtml"));
    }
}
