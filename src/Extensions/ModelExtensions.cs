/*
 * Converts entities to models and back through IEntityLoadable and IEntityFillable, for single
 * objects, in-memory sequences and queries. For a query, it first looks for a public static
 * property on the model type or its base types that holds an Expression<Func<TEntity, TEntity>>.
 * If one is found, the query applies it with Select before converting. TryGetEntityTransformer
 * caches this lookup for each entity and model type pair in two static collections, so the
 * reflection search runs once per pair.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using DrasaFen.ProjectBase.Core.Extensions;
using DrasaFen.ProjectBase.EntityFramework.Models;

namespace DrasaFen.ProjectBase.EntityFramework.Extensions;

/// <summary>
/// Функции расширения для моделей.
/// </summary>
public static class ModelExtensions
{
	/// <summary>
	/// Transformers that have been found. They are stored as plain Expression and cast back to
	/// Expression&lt;Func&lt;TEntity, TEntity&gt;&gt; on read. The dictionary is shared by all
	/// threads, so every access locks the dictionary itself.
	/// </summary>
	private static readonly Dictionary<(Type TEntity, Type TModel), Expression> _knownEntityTransformers = new();
	/// <summary>
	/// Type pairs whose model has no transformer, so later calls return false without any
	/// reflection.
	/// </summary>
	private static readonly HashSet<(Type TEntity, Type TModel)> _knownModelsWithNoTransformer = new();

	/// <summary>
	/// Получить модель из сущности.
	/// </summary>
	public static TModel ToModel<TEntity, TModel>(this TEntity entity)
		where TEntity : class
		where TModel : IEntityLoadable<TEntity>, new()
	{
		var m = new TModel();
		m.LoadFromEntity(entity);
		return m;
	}

	/// <summary>
	/// Получить коллекцию моделей из сущностей.
	/// </summary>
	public static IEnumerable<TModel> ToModels<TEntity, TModel>(this IEnumerable<TEntity> entities)
		where TEntity : class
		where TModel : IEntityLoadable<TEntity>, new()
	{
		return entities.Select(e => e.ToModel<TEntity, TModel>());
	}

	private static bool TryGetEntityTransformer<TEntity, TModel>
	(
		[NotNullWhen(true)]
		out Expression<Func<TEntity, TEntity>>? entityTransformerExpr
	)
		where TEntity : class
		where TModel : IEntityLoadable<TEntity>
	{
		var tEntity = typeof(TEntity);
		var tModel = typeof(TModel);

		// The negative cache is checked first. A pair lands in only one of the two collections,
		// because each search writes its result to exactly one of them.
		lock (_knownModelsWithNoTransformer)
			if (_knownModelsWithNoTransformer.Contains((tEntity, tModel)))
			{
				entityTransformerExpr = null;
				return false;
			}

		lock (_knownEntityTransformers)
			if (_knownEntityTransformers.TryGetValue((tEntity, tModel), out var entityTransformerExprBase))
				if (entityTransformerExprBase is Expression<Func<TEntity, TEntity>> exprFunc)
				{
					entityTransformerExpr = exprFunc;
					return true;
				}

		// Only public static properties qualify, and GetValue(null) reads them without an
		// instance. The first non-null value is used, searching TModel and the types reached
		// through BaseType.
		entityTransformerExpr = tModel
			.SelectRecursive(e => e?.BaseType)
			.SelectMany(e => e.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty))
			.Where(e => e.PropertyType.IsAssignableTo<Expression<Func<TEntity, TEntity>>>())
			.Select(e => e?.GetValue(null)
				.CastOrDefault<Expression<Func<TEntity, TEntity>>?>())
			.Where(e => e != null)
			.FirstOrDefault();

		// Lookups and writes take the same lock, so the dictionary and set are never read while
		// another thread writes them.
		if (entityTransformerExpr is null)
			lock (_knownModelsWithNoTransformer)
				_knownModelsWithNoTransformer.Add((tEntity, tModel));
		else
			lock (_knownEntityTransformers)
				_knownEntityTransformers[(tEntity, tModel)] = entityTransformerExpr;

		// Two threads may both run the search for a new pair. Both get the same answer, so the
		// last write simply overwrites an equal entry.
		return entityTransformerExpr != null;
	}

	/// <summary>
	/// Получить коллекцию моделей из сущностей в прогруженом состоянии.
	/// </summary>
	public static IQueryable<TModel> ToModels<TEntity, TModel>(this IQueryable<TEntity> entities)
		where TEntity : class
		where TModel : IEntityLoadable<TEntity>, new()
	{
		//если для target задан статический трансформатор
		if (TryGetEntityTransformer<TEntity, TModel>(out var exprObj))
			return entities
				.Select(exprObj)
				.Select(e => e.ToModel<TEntity, TModel>());
		return entities.Select(e => e.ToModel<TEntity, TModel>());
	}

	/// <summary>
	/// Получить сущность из модели.
	/// </summary>
	public static TEntity ToEntity<TEntity>(this IEntityFillable<TEntity> model)
		where TEntity : class, new()
	{
		var e = new TEntity();
		model.FillEntity(e);
		return e;
	}
}
