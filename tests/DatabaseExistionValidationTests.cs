/*
 * Checks DatabaseExistionValidation against an in-memory database holding a, b and c with ids 1 to
 * 3, only c active: single values, text that converts to an id and lists must match stored rows,
 * with a filter expression and the optional flag narrowing or relaxing that.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using DrasaFen.ProjectBase.EntityFramework.Attributes.Validation;

namespace DrasaFen.ProjectBase.EntityFramework.Tests;

public class ItemRequest
{
	public static Expression<Func<Item, bool>> ActiveOnly => e => e.Active;

	[DatabaseExistionValidation(typeof(Item), nameof(Item.Id), ErrorMessage = "No item {0}.")]
	public object? ItemId { get; set; } = 1L;

	[DatabaseExistionValidation(typeof(Item), nameof(Item.Id), true, ErrorMessage = "No item {0}.")]
	public long OptionalItemId { get; set; }

	[DatabaseExistionValidation(typeof(Item), nameof(Item.Id), typeof(ItemRequest), nameof(ActiveOnly), true, ErrorMessage = "No active item {0}.")]
	public long ActiveItemId { get; set; }

	[DatabaseExistionValidation(typeof(Item), nameof(Item.Id), true, ErrorMessage = "No items {0}.")]
	public List<object>? ItemIds { get; set; }
}

public class DatabaseExistionValidationTests
{
	[Fact]
	public void ValuesMustMatchStoredRows()
	{
		using var database = new TestDatabase();
		using var repository = database.Repository("a", "b");
		repository.Add(new ItemModel { Name = "c", Active = true });
		// The provider's context uses the test's open connection, so it sees the rows added above.
		using var services = new ServiceCollection()
			.AddDbContext<TestContext>(options => options.UseSqlite(database.Connection))
			.AddLogging()
			.BuildServiceProvider();
		string Errors(ItemRequest request)
		{
			var results = new List<ValidationResult>();
			Validator.TryValidateObject(request, new ValidationContext(request, services, null), results, true);
			return string.Join(" ", results.Select(e => $"{string.Join(",", e.MemberNames)}: {e.ErrorMessage}"));
		}

		Assert.Equal("", Errors(new ItemRequest { ItemId = "2", ActiveItemId = 3, ItemIds = [1L, "3"] }));
		Assert.Equal("ItemId: No item 9.", Errors(new ItemRequest { ItemId = 9L }));
		// Both missing ids, one given as text, appear in a single message, joined by "; ".
		Assert.Equal("ItemIds: No items 8; 9.", Errors(new ItemRequest { ItemIds = [1L, 8L, "9"] }));
		// "x" can't convert to an id, so the error names the element index and uses the default
		// message.
		Assert.Equal("ItemIds[1]: The value is invalid.", Errors(new ItemRequest { ItemIds = [1L, "x"] }));
		Assert.Contains("The ItemId field is required.", Errors(new ItemRequest { ItemId = "" }));
		// Id 2 exists but is not active, so the ActiveOnly filter rejects it.
		Assert.Equal("ActiveItemId: No active item 2.", Errors(new ItemRequest { ActiveItemId = 2 }));
	}
}
