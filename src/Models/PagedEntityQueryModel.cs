/*
 * Combines the paging and sorting fields of PagedQueryModel with an abstract MakeQuery that each
 * derived model provides to filter TEntity.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;

using DrasaFen.ProjectBase.EntityFramework.Utils;

namespace DrasaFen.ProjectBase.EntityFramework.Models;

public abstract class PagedEntityQueryModel<TEntity> : PagedQueryModel, IEntityQueryable<TEntity>
	where TEntity : class
{
	public abstract IQueryable<TEntity> MakeQuery(IQueryable<TEntity> dataSource);
}
