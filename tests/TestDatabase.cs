using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;

using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

using DrasaFen.ProjectBase.EntityFramework.Attributes;
using DrasaFen.ProjectBase.EntityFramework.Entities;
using DrasaFen.ProjectBase.EntityFramework.Extensions;
using DrasaFen.ProjectBase.EntityFramework.Models;
using DrasaFen.ProjectBase.EntityFramework.Repositories;

namespace DrasaFen.ProjectBase.EntityFramework.Tests;

// What a caller of the library hands in: its entities, models, query models, repository and
// context, over an in-memory SQLite database that lives while the connection is open.

[Table("Items")]
public class Item : BaseEntity
{
	public string Name { get; set; } = "";

	public bool Active { get; set; }
}

public class GuidItem : BaseGuidEntity
{
	public string Name { get; set; } = "";
}

/// <summary>
/// Has no DbSet: the context adds it to the model with AddEntityType.
/// </summary>
public class Note : BaseEntity
{
	[DefaultValue("draft")]
	public string? State { get; set; }

	[DefaultValueSql("CURRENT_TIMESTAMP")]
	public DateTime? Created { get; set; }
}

public class ItemModel : IEntityLoadable<Item>, IEntityFillable<Item>
{
	public long Id { get; set; }

	public string? Name { get; set; }

	public bool Active { get; set; }

	public void LoadFromEntity(Item entity)
	{
		Id = entity.Id;
		Name = entity.Name;
		Active = entity.Active;
	}

	public void FillEntity(Item entity)
	{
		entity.Name = Name!;
		entity.Active = Active;
	}
}

public class UpperItemModel : ItemModel
{
	public static Expression<Func<Item, Item>> Transformer => e => new Item { Id = e.Id, Name = e.Name.ToUpper() };
}

public class ItemQuery : PagedEntityQueryModel<Item>
{
	public override string? SortBy { get; set; }

	public string? Name { get; set; }

	public override IQueryable<Item> MakeQuery(IQueryable<Item> dataSource)
	{
		if (Name is not null)
			dataSource = dataSource.Where(e => e.Name == Name);

		return dataSource.OrderBy(this);
	}
}

public class ItemIdQuery : BaseEntityQueryModel<Item>
{
}

public class GuidItemIdQuery : BaseGuidEntityQueryModel<GuidItem>
{
}

public class ItemRepository(DbContext dbContext) : BaseRepository<Item>(dbContext)
{
}

public class TestContext(DbContextOptions<TestContext> options) : DbContext(options)
{
	public DbSet<Item> Items => Set<Item>();

	public DbSet<GuidItem> GuidItems => Set<GuidItem>();

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		modelBuilder.Model.AddEntityType<Note>();
		modelBuilder.ApplyDefaultValueAttributes();
	}
}

public sealed class TestDatabase : IDisposable
{
	public SqliteConnection Connection { get; } = new("DataSource=:memory:");

	public TestDatabase()
	{
		Connection.Open();
		using var context = NewContext();
		context.Database.EnsureCreated();
	}

	public TestContext NewContext()
	{
		return new TestContext(new DbContextOptionsBuilder<TestContext>().UseSqlite(Connection).Options);
	}

	/// <summary>
	/// A repository over a new context, holding an item for each name, with ids from 1 on.
	/// </summary>
	public ItemRepository Repository(params string[] names)
	{
		var repository = new ItemRepository(NewContext());
		repository.AddRange(names.Select(name => new ItemModel { Name = name }));
		return repository;
	}

	/// <summary>
	/// The names of the stored items, by id.
	/// </summary>
	public string[] Names()
	{
		using var context = NewContext();
		return context.Items.OrderBy(e => e.Id).Select(e => e.Name).ToArray();
	}

	public void Dispose()
	{
		Connection.Dispose();
	}
}
