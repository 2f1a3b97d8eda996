/*
 * Covers the repository's reads, adds, updates, upserts, deletes, transactions and table name,
 * each test over its own fresh in-memory database.
 */
using Microsoft.Data.Sqlite;

using DrasaFen.ProjectBase.EntityFramework.Repositories;

namespace DrasaFen.ProjectBase.EntityFramework.Tests;

public class RepositoryTests
{
	[Fact]
	public void ReadsFindMatchingRows()
	{
		using var database = new TestDatabase();
		using var repository = database.Repository("a", "b", "b");

		Assert.True(repository.Exists(new ItemQuery { Name = "b" }));
		Assert.False(repository.Exists(new ItemQuery { Name = "z" }));
		Assert.Equal(2, repository.Count(new ItemQuery { Name = "b" }));
		Assert.Equal(0, repository.Count(new ItemQuery { Name = "z" }));
		// FindEntity reports a match in its return value and gives the entity in its out
		// parameter, which is null when nothing matches.
		Assert.True(repository.FindEntity(e => e.Name == "b", out var found));
		Assert.Equal(2, found.Id);
		Assert.False(repository.FindEntity(e => e.Name == "z", out var missing));
		Assert.Null(missing);
	}

	[Fact]
	public async Task AddsStoreRowsAndReturnTheirKeys()
	{
		using var database = new TestDatabase();
		using var repository = database.Repository();

		var one = repository.Add(new ItemModel { Name = "a" });
		var two = await repository.AddAsync(new ItemModel { Name = "b" });
		var range = repository.AddRange(new[] { new ItemModel { Name = "c" }, new ItemModel { Name = "d" } });
		var rangeAsync = await repository.AddRangeAsync(new[] { new ItemModel { Name = "e" } });

		// An empty range adds nothing and returns an empty result.
		Assert.Empty(repository.AddRange(Array.Empty<ItemModel>()));
		// Keys follow the order of the adds, across single, range, sync and async calls.
		Assert.Equal([1, 2, 3, 4, 5], new[] { one, two }.Concat(range).Concat(rangeAsync).Select(e => e.Id));
		Assert.Equal(["a", "b", "c", "d", "e"], database.Names());
	}

	[Fact]
	public async Task UpdatesChangeMatchesAndUpsertsCreateTheRest()
	{
		using var database = new TestDatabase();
		using var repository = database.Repository("a", "b");

		repository.Update(e => e.Name == "a", new ItemModel { Name = "A" });
		// No row is named z, so this update changes nothing and adds no row.
		repository.Update(e => e.Name == "z", new ItemModel { Name = "Z" });
		repository.Upsert(e => e.Name == "c", new ItemModel { Name = "c" }, out var created);
		Assert.True(created);
		// Now c exists, so it is updated to C and created is false.
		repository.Upsert(e => e.Name == "c", new ItemModel { Name = "C" }, out created);
		Assert.False(created);

		// Models are matched to rows by name through the three selectors; the two b models share
		// one key, the result has two entries, and the asserts below find a single b row, made
		// active by the later b model, and a new d row.
		var upserted = await repository.UpsertRangeAsync(
			new[] { new ItemModel { Name = "b" }, new ItemModel { Name = "b", Active = true }, new ItemModel { Name = "d" } },
			m => m.Name!,
			e => e.Name,
			names => e => names.Contains(e.Name));

		Assert.Equal(2, upserted.Count);
		Assert.Equal(["A", "b", "C", "d"], database.Names());
		Assert.Equal(1, repository.Count(new ItemQuery { Name = "b" }));
		Assert.True(repository.FindEntity(e => e.Name == "b", out var updated) && updated.Active);
	}

	[Fact]
	public async Task DeletesRemoveMatchingRows()
	{
		using var database = new TestDatabase();
		using var repository = database.Repository("a", "b", "c", "d");

		Assert.Equal(1, repository.HardDeleteRange(e => e.Name == "a"));
		// An ItemIdQuery deletes only the rows with the listed ids.
		Assert.Equal(2, await repository.HardDeleteRangeAsync(new ItemIdQuery { Ids = [2, 3] }));
		Assert.Equal(["d"], database.Names());
		// With no filter, the remaining row is deleted.
		Assert.Equal(1, await repository.HardDeleteRangeAsync());
		Assert.Empty(database.Names());
	}

	[Fact]
	public void TransactionsKeepCommittedChangesAndSaveErrorsAreUnwrapped()
	{
		using var database = new TestDatabase();
		using var repository = database.Repository("a");

		using (var transaction = repository.BeginTransaction())
		{
			repository.Add(new ItemModel { Name = "committed" });
			transaction.Commit();
		}
		// This transaction is disposed without Commit, so its add is rolled back.
		using (repository.BeginTransaction())
			repository.Add(new ItemModel { Name = "rolled back" });

		Assert.Equal(["a", "committed"], database.Names());
		// A null Name breaks the column's NOT NULL rule; Assert.Throws needs the exact type, so
		// the SqliteException must reach the caller unwrapped.
		Assert.Throws<SqliteException>(() => repository.Add(new ItemModel { Name = null }));
	}

	[Fact]
	public void TableNameComesFromTheTableAttribute()
	{
		Assert.Equal("Items", BaseRepository<Item>.TableName);
		// GuidItem has no Table attribute, so TableName throws instead of giving null.
		Assert.Throws<InvalidOperationException>(() => BaseRepository<GuidItem>.TableName);
	}
}
