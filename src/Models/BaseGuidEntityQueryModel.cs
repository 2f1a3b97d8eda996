using System;
using System.Collections.Generic;
using System.Linq;

using DrasaFen.ProjectBase.EntityFramework.Entities;

namespace DrasaFen.ProjectBase.EntityFramework.Models;

/// <summary>
/// Базовая модель для выборки данных этого типа.
/// </summary>
public abstract class BaseGuidEntityQueryModel<TEntity> : IEntityQueryable<TEntity>
	where TEntity : BaseGuidEntity
{
	/// <summary>
	/// Отобрать только запись с идентификатором.
	/// </summary>
	public Guid? Id { get; set; }

	/// <summary>
	/// Отобрать по идентификаторам.
	/// </summary>
	public IEnumerable<Guid>? Ids { get; set; }

	/// <summary>
	/// Исключить запись с идентификатором.
	/// </summary>
	public Guid? ExcludedId { get; set; }

	/// <summary>
	/// Исключить записи с идентификаторами.
	/// </summary>
	public IEnumerable<Guid>? ExcludedIds { get; set; }

	/// <inheritdoc />
	public virtual IQueryable<TEntity> MakeQuery(IQueryable<TEntity> dataSource)
	{
		var query = dataSource;

		// Only a set id filters here, so Guid.Empty is still a real filter value when given.
		if (Id.HasValue)
			query = query.Where(e => e.Id == Id);

		// A null list means no filter, but an empty list returns no records.
		if (Ids is not null)
			query = query.Where(e => Ids.Contains(e.Id));

		if (ExcludedId.HasValue)
			query = query.Where(e => e.Id != ExcludedId);

		// The filters combine with AND, so an id in both Ids and ExcludedIds is left out.
		if (ExcludedIds is not null)
			query = query.Where(e => !ExcludedIds.Contains(e.Id));

		return query;
	}
}
