using System;
using System.Collections.Generic;
using System.Linq;

using DrasaFen.ProjectBase.EntityFramework.Entities;

namespace DrasaFen.ProjectBase.EntityFramework.Models;

/// <summary>
/// Базовая модель для выборки данных этого типа.
/// </summary>
public abstract class BaseEntityQueryModel<TEntity> : IEntityQueryable<TEntity>
	where TEntity : BaseEntity
{
	/// <summary>
	/// Отобрать только запись с идентификатором.
	/// </summary>
	public long Id { get; set; }

	/// <summary>
	/// Отобрать по идентификаторам.
	/// </summary>
	public IEnumerable<long>? Ids { get; set; }

	/// <summary>
	/// Исключить запись с идентификатором.
	/// </summary>
	public long ExcludedId { get; set; }

	/// <summary>
	/// Исключить записи с идентификаторами.
	/// </summary>
	public IEnumerable<long>? ExcludedIds { get; set; }

	/// <inheritdoc />
	public virtual IQueryable<TEntity> MakeQuery(IQueryable<TEntity> dataSource)
	{
		var query = dataSource;

		// Zero or a negative id means no filter, so the default of 0 returns every record.
		if (Id > 0)
			query = query.Where(e => e.Id == Id);

		// A null list means no filter, but an empty list matches nothing.
		if (Ids is not null)
			query = query.Where(e => Ids.Contains(e.Id));

		if (ExcludedId > 0)
			query = query.Where(e => e.Id != ExcludedId);

		// A null list means no exclusion, and an empty list excludes nothing.
		if (ExcludedIds is not null)
			query = query.Where(e => !ExcludedIds.Contains(e.Id));

		return query;
	}
}
