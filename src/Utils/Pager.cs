using Microsoft.EntityFrameworkCore;

using DrasaFen.ProjectBase.EntityFramework.Models;

namespace DrasaFen.ProjectBase.EntityFramework.Utils;

/// <summary>
/// One page of records read from a query, by the page, size and pager mode of a query model.
/// </summary>
public class Pager<TModel>
	where TModel : class
{
	/// <summary>
	/// The records of the page.
	/// </summary>
	public IReadOnlyList<TModel> Items { get; }

	/// <summary>
	/// The count of all records, less those excluded; null in the HasNext mode, which counts nothing.
	/// </summary>
	public int? TotalCount { get; }

	/// <summary>
	/// Whether records follow the page.
	/// </summary>
	public bool HasNext { get; }

	private Pager(List<TModel> items, int? totalCount, int perPage)
	{
		// One record more than the page is read, so that its presence tells of a next page.
		HasNext = items.Count > perPage;
		if (HasNext)
			items.RemoveRange(perPage, items.Count - perPage);

		Items = items;
		TotalCount = totalCount;
	}

	public static Pager<TModel> Create(IQueryable<TModel> source, PagedQueryModel query, int exclude)
	{
		int? totalCount = CountsTotal(query) ? Math.Max(source.Count() - exclude, 0) : null;
		return new Pager<TModel>(PageQuery(source, query, exclude).ToList(), totalCount, query.PerPage);
	}

	public static async Task<Pager<TModel>> CreateAsync(IQueryable<TModel> source, PagedQueryModel query, int exclude, CancellationToken cancellationToken)
	{
		int? totalCount = CountsTotal(query) ? Math.Max(await source.CountAsync(cancellationToken) - exclude, 0) : null;
		return new Pager<TModel>(await PageQuery(source, query, exclude).ToListAsync(cancellationToken), totalCount, query.PerPage);
	}

	private static bool CountsTotal(PagedQueryModel query)
	{
		return query.GetPagerModeParsed() == PagedQueryModel.PagerModes.TotalCount;
	}

	/// <summary>
	/// The page, leaving out the first <paramref name="exclude"/> records, with one record more.
	/// </summary>
	private static IQueryable<TModel> PageQuery(IQueryable<TModel> source, PagedQueryModel query, int exclude)
	{
		return source.Skip((query.Page - 1) * query.PerPage + exclude).Take(query.PerPage + 1);
	}
}
