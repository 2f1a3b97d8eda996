/*
 * Runs the library end to end on a SQLite file: it recreates the database, adds five products
 * through ProductRepository, reads one page of a filtered and sorted query, prints the validation
 * errors of two models, then updates, upserts and deletes rows and lists the rest. One service
 * provider serves both the context and the validation contexts of PrintErrors, and each step reads
 * the rows the earlier ones left.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using DrasaFen.ProjectBase.EntityFramework.Attributes;
using DrasaFen.ProjectBase.EntityFramework.Attributes.Validation;
using DrasaFen.ProjectBase.EntityFramework.Entities;
using DrasaFen.ProjectBase.EntityFramework.Extensions;
using DrasaFen.ProjectBase.EntityFramework.Models;
using DrasaFen.ProjectBase.EntityFramework.Repositories;

// A user's program: its own entity, model, query model, repository and context over the SQLite
// file example.db in the working folder, made new at each run.
using var services = new ServiceCollection()
	.AddDbContext<ShopContext>(options => options.UseSqlite("Data Source=example.db"))
	.AddLogging()
	.BuildServiceProvider();

var context = services.GetRequiredService<ShopContext>();
// Deleting before creating drops the rows of an earlier run, so the five adds below get ids 1 to
// 5.
context.Database.EnsureDeleted();
context.Database.EnsureCreated();
using var products = new ProductRepository(context);

var added = products.AddRange(new[] { "green tea", "coffee", "black tea", "cocoa", "mint tea" }.Select(name => new ProductModel { Name = name }));
Console.WriteLine($"Added: {string.Join(", ", added.Select(e => $"{e.Id} {e.Name}"))}");

// "tea" matches green, black and mint tea; by name descending they run mint, green, black, so two
// per page shows mint tea and green tea, a third row is left for HasNext, and the total is 3.
var query = new ProductQuery { Search = "tea", SortBy = "Name", SortDir = "desc", PerPage = 2 };
var page = products.GetAll<ProductModel>(query).CreatePager(query);
Console.WriteLine($"Page 1 of 'tea' by name desc: {string.Join(", ", page.Items.Select(m => m.Name))}; total {page.TotalCount}, has next {page.HasNext}");

PrintErrors("Query model with SortDir 'sideways'", new ProductQuery { SortDir = "sideways" });
// Only ids 1 to 5 exist, so id 9 fails the existence check and the message names it.
PrintErrors("Order of products 1 and 9", new OrderRequest { ProductIds = [1, 9] });

// FillEntity copies only Name, so Status and Created keep their stored values.
products.Update(e => e.Name == "cocoa", new ProductModel { Name = "hot cocoa" });
Console.WriteLine("Updated cocoa to hot cocoa");
// No row is named water, so one is created and created is true; its Status and Created come from
// the column defaults.
products.Upsert(e => e.Name == "water", new ProductModel { Name = "water" }, out var created);
Console.WriteLine($"Upsert of water created a row: {created}");
Console.WriteLine($"Deleted coffee, rows: {products.HardDeleteRange(e => e.Name == "coffee")}");

Console.WriteLine($"Rows of table {ProductRepository.TableName}:");
foreach (var product in products.GetAll<ProductModel>(new ProductQuery { SortBy = "Id" }))
	Console.WriteLine($"  {product.Id} {product.Name}, {product.Status}, created {product.Created:u}");

void PrintErrors(string title, object model)
{
	var errors = new List<ValidationResult>();
	// validateAllProperties true makes every validation attribute run, not only Required ones, and
	// the provider lets them resolve services.
	Validator.TryValidateObject(model, new ValidationContext(model, services, null), errors, true);
	Console.WriteLine($"{title}: {string.Join(" ", errors.Select(e => $"{string.Join(", ", e.MemberNames)}: {e.ErrorMessage}"))}");
}

[Table("Products")]
class Product : BaseEntity
{
	public string Name { get; set; } = "";

	[DefaultValue("on sale")]
	public string? Status { get; set; }

	[DefaultValueSql("CURRENT_TIMESTAMP")]
	public DateTime? Created { get; set; }
}

class ProductModel : IEntityLoadable<Product>, IEntityFillable<Product>
{
	public long Id { get; set; }
	public string Name { get; set; } = "";
	public string? Status { get; set; }
	public DateTime? Created { get; set; }

	public void LoadFromEntity(Product entity)
	{
		(Id, Name, Status, Created) = (entity.Id, entity.Name, entity.Status, entity.Created);
	}

	/// <summary>
	/// Only Name is written; Id, Status and Created are left to the database and its defaults.
	/// </summary>
	public void FillEntity(Product entity)
	{
		entity.Name = Name;
	}
}

class ProductQuery : PagedEntityQueryModel<Product>
{
	public override string? SortBy { get; set; }
	public string? Search { get; set; }

	public override IQueryable<Product> MakeQuery(IQueryable<Product> dataSource)
	{
		if (Search is not null)
			dataSource = dataSource.Where(e => e.Name.Contains(Search));

		return dataSource.OrderBy(this);
	}
}

class OrderRequest
{
	[DatabaseExistionValidation(typeof(Product), nameof(Product.Id), ErrorMessage = "Unknown products: {0}")]
	public List<long> ProductIds { get; set; } = [];
}

class ProductRepository(ShopContext context) : BaseRepository<Product>(context);

class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
	public DbSet<Product> Products => Set<Product>();

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		modelBuilder.ApplyDefaultValueAttributes();
	}
}
