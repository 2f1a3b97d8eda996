/*
 * Extension entry points that build a Pager<TModel> from a query and a paging model. They forward
 * to Pager<TModel>.Create or CreateAsync without changing the query.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using DrasaFen.ProjectBase.EntityFramework.Models;
using DrasaFen.ProjectBase.EntityFramework.Utils;

namespace DrasaFen.ProjectBase.EntityFramework.Extensions;

public static class PagerExtensions
{
	public static Pager<TModel> CreatePager<TModel, TQueryModel>
	(
		this IQueryable<TModel> modelsQueryable,
		TQueryModel query,
		int exclude = 0
	)
		where TModel : class
		where TQueryModel : PagedQueryModel
	{
		return Pager<TModel>.Create(modelsQueryable, query, exclude);
	}

	public static Task<Pager<TModel>> CreatePagerAsync<TModel, TQueryModel>
	(
		this IQueryable<TModel> modelsQueryable,
		TQueryModel query,
		CancellationToken cancellationToken = default
	)
		where TModel : class
		where TQueryModel : PagedQueryModel
	{
		// Delegates to the fuller overload with no excluded items, passing the cancellation token
		// through unchanged.
		return CreatePagerAsync(modelsQueryable, query, exclude: 0, cancellationToken);
	}

	public static Task<Pager<TModel>> CreatePagerAsync<TModel, TQueryModel>
	(
		this IQueryable<TModel> modelsQueryable,
		TQueryModel query,
		int exclude = 0,
		CancellationToken cancellationToken = default
	)
		where TModel : class
		where TQueryModel : PagedQueryModel
	{
		// Both exclude and the token are passed on as given; the paging rules themselves are in
		// Pager<TModel>.CreateAsync.
		return Pager<TModel>.CreateAsync(modelsQueryable, query, exclude, cancellationToken);
	}
}
