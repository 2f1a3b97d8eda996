/*
 * Pages seven items a to g with one leading record excluded, in both pager modes and with both
 * sync and async calls.
 */
using DrasaFen.ProjectBase.EntityFramework.Extensions;

namespace DrasaFen.ProjectBase.EntityFramework.Tests;

public class PagingTests
{
	[Fact]
	public async Task PagerReadsThePageAfterTheExcludedRecordsInBothModes()
	{
		using var database = new TestDatabase();
		using var repository = database.Repository("a", "b", "c", "d", "e", "f", "g");
		var query = new ItemQuery { SortBy = "Id", Page = 2, PerPage = 2 };

		// Page 2 of size 2 skips (2 - 1) * 2 + 1 = 3 rows and reads d, e, f; f is dropped and
		// marks a next page, and the total is 7 - 1 = 6.
		var counted = repository.GetAll<ItemModel>(query).CreatePager(query, 1);
		Assert.Equal(["d", "e"], counted.Items.Select(e => e.Name));
		Assert.Equal(6, counted.TotalCount);
		Assert.True(counted.HasNext);

		query.Page = 3;
		query.PagerMode = "HasNext";
		var last = await repository.GetAll<ItemModel>(query).CreatePagerAsync(query, 1);
		Assert.Equal(["f", "g"], last.Items.Select(e => e.Name));
		Assert.Null(last.TotalCount);
		Assert.False(last.HasNext);

		query.Page = 1;
		var first = await repository.GetAll<ItemModel>(query).CreatePagerAsync(query, CancellationToken.None);
		Assert.Equal(["a", "b"], first.Items.Select(e => e.Name));
		Assert.True(first.HasNext);

		query.PagerMode = null;
		// Excluding 9 of 7 rows clamps the total to 0.
		var excludedAll = repository.GetAll<ItemModel>(query).CreatePager(query, 9);
		Assert.Empty(excludedAll.Items);
		Assert.Equal(0, excludedAll.TotalCount);
		Assert.False(excludedAll.HasNext);
	}
}
