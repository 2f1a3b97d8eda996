/*
 * Checks the reads of query models: GetAll loading models through an optional Transformer, the id
 * filters of long and Guid key query models, and OrderBy over a comma list of keys with
 * directions.
 */
using DrasaFen.ProjectBase.Core.Extensions;
using DrasaFen.ProjectBase.EntityFramework.Extensions;

namespace DrasaFen.ProjectBase.EntityFramework.Tests;

public class QueryTests
{
	[Fact]
	public void GetAllLoadsModelsThroughTheTransformerOfTheModel()
	{
		using var database = new TestDatabase();
		using var repository = database.Repository("alpha");
		repository.Add(new ItemModel { Name = "beta" });
		var query = new ItemQuery { SortBy = "Id" };

		// UpperItemModel's Transformer upper-cases names before loading, while ItemModel has none
		// and gets them as stored.
		Assert.Equal(["ALPHA", "BETA"], repository.GetAll<UpperItemModel>(query).AsEnumerable().Select(m => m.Name));
		Assert.Equal(["alpha", "beta"], repository.GetAll<ItemModel>(query).AsEnumerable().Select(m => m.Name));
	}

	[Fact]
	public void IdQueryModelsPickTheirRows()
	{
		using var database = new TestDatabase();
		using var repository = database.Repository("a", "b", "c", "d");
		long[] Ids(ItemIdQuery query) => repository.GetAll<ItemModel>(query).AsEnumerable().Select(m => m.Id).Order().ToArray();

		Assert.Equal([1, 2, 3, 4], Ids(new ItemIdQuery()));
		Assert.Equal([2], Ids(new ItemIdQuery { Id = 2 }));
		// Ids keeps 1, 2 and 3, and ExcludedId then removes 2.
		Assert.Equal([1, 3], Ids(new ItemIdQuery { Ids = [1, 2, 3], ExcludedId = 2 }));
		Assert.Equal([2, 4], Ids(new ItemIdQuery { ExcludedIds = [1, 3] }));
		// An empty Ids list matches no row, unlike an unset one, which matches all.
		Assert.Empty(Ids(new ItemIdQuery { Ids = [] }));

		using var context = database.NewContext();
		var guids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
		context.GuidItems.AddRange(guids.Select(id => new GuidItem { Id = id }));
		context.SaveChanges();
		Guid[] GuidIds(GuidItemIdQuery query) => query.MakeQuery(context.GuidItems).AsEnumerable().Select(e => e.Id).Order().ToArray();

		Assert.Equal([guids[1]], GuidIds(new GuidItemIdQuery { Id = guids[1] }));
		Assert.Equal([guids[0]], GuidIds(new GuidItemIdQuery { Ids = [guids[0], guids[1]], ExcludedId = guids[1] }));
		Assert.Equal(guids.Skip(1).Order(), GuidIds(new GuidItemIdQuery { ExcludedIds = [guids[0]] }));
		Assert.Empty(GuidIds(new GuidItemIdQuery { Ids = [] }));
	}

	[Fact]
	public void OrderBySortsByEveryKnownKeyInTurn()
	{
		using var database = new TestDatabase();
		database.Repository("bb", "a", "bb", "ccc").Dispose();
		using var context = database.NewContext();
		string Sorted(IQueryable<Item> items) => items.AsEnumerable().Select(e => e.Name + e.Id).Join(" ");

		// Both keys take desc: names ccc, bb, bb, a, with the two bb rows by Id 3 then 1.
		Assert.Equal("ccc4 bb3 bb1 a2", Sorted(context.Items.OrderBy(new ItemQuery { SortBy = "Name, Id", SortDir = "desc" })));
		// Name lengths 3, 2, 2, 1 descending, and the tie of the two bb rows is broken by Id
		// ascending.
		Assert.Equal("ccc4 bb1 bb3 a2", Sorted(context.Items.OrderBy("Name.Length desc, Id")));
		// Unknown keys are skipped, leaving only Id desc: 4, 3, 2, 1.
		Assert.Equal("ccc4 bb3 a2 bb1", Sorted(context.Items.OrderBy("Nothing, Name.Nothing, Id desc")));
	}
}
