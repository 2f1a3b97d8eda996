using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using DrasaFen.ProjectBase.Core.Utils;
using DrasaFen.ProjectBase.EntityFramework.Extensions;
using DrasaFen.ProjectBase.EntityFramework.Models;

namespace DrasaFen.ProjectBase.EntityFramework.Repositories;

public abstract class BaseRepository<TEntity> : IDisposable, IAsyncDisposable
	where TEntity : class, new()
{
	protected readonly DbContext _dbContext;

	/// <summary>
	/// 	Название таблицы в БД 
	/// </summary>
	public static string TableName => CoreUtils.GetTableName<TEntity>() ?? throw new InvalidOperationException();

	protected DbSet<TEntity> DbSet => this._dbContext.Set<TEntity>();

	protected BaseRepository(DbContext dbContext)
	{
		// The repository takes ownership of the context: both Dispose methods dispose it, so it
		// must not be shared with anything that outlives the repository.
		this._dbContext = dbContext;
	}

	#region Dispose
	/// <summary>
	///		Выполняет высвобождения резерва базы данных EF
	/// </summary>
	public virtual async ValueTask DisposeAsync()
	{
		await this._dbContext.DisposeAsync();
	}

	/// <summary>
	///		Выполняет высвобождения резерва базы данных EF
	/// </summary>
	public virtual void Dispose()
	{
		this._dbContext.Dispose();
	}
	#endregion

	/// <summary>
	///		Выполняет трансформацию источника данных перед выполнением операций обновления
	/// </summary>
	protected virtual IQueryable<TEntity> ApplyUpdateTransformations(IQueryable<TEntity> dataSource)
	{
		return dataSource;
	}

	/// <summary>
	///		Возвращает последовательность моделей сущностей согласно фильтрации
	/// </summary>
	/// <typeparam name="TModel">Тип модели</typeparam>
	/// <param name="queryModel">Модель запроса</param>
	/// <returns>Последовательность моделей</returns>
	public virtual IQueryable<TModel> GetAll<TModel>(IEntityQueryable<TEntity> queryModel)
		where TModel : IEntityLoadable<TEntity>, new()
	{
		return queryModel.MakeQuery(this.DbSet.AsNoTracking()).ToModels<TEntity, TModel>();
	}

	/// <summary>
	///		Проверяет на наличие объекта типа <see cref="TEntity"/> по запросу
	/// </summary>
	/// <param name="queryModel">Запрос поиска</param>
	/// <returns>true - если найден, false - если нет</returns>
	public virtual bool Exists(IEntityQueryable<TEntity> queryModel)
	{
		// Uses the tracked set without ApplyUpdateTransformations, so any filtering a derived
		// class adds there does not affect Exists or Count.
		return queryModel.MakeQuery(this.DbSet).Any();
	}

	/// <summary>
	///		Производит подсчет количества записей сущность в источнике по запросу
	/// </summary>
	/// <param name="queryModel">Запрос выборки</param>
	/// <returns>Количество записей</returns>
	public virtual int Count(IEntityQueryable<TEntity> queryModel)
	{
		return queryModel.MakeQuery(this.DbSet).Count();
	}

	/// <summary>
	///		Выполняет поиск первого объекта удовлетворяющего выражению <paramref name="selector"/>
	/// </summary>
	/// <param name="selector">Выражение выборки</param>
	/// <param name="item">Найденный объект. NULL, если объект не найден</param>
	/// <returns>true, если объект найден, иначе false</returns>
	public bool FindEntity(Expression<Func<TEntity, bool>> selector, [NotNullWhen(true)] out TEntity? item)
	{
		// Runs through ApplyUpdateTransformations on the tracked set, so a found item is tracked
		// and changes to it are written by the next Save.
		item = ApplyUpdateTransformations(this.DbSet).FirstOrDefault(selector);
		return item != null;
	}

	/// <summary>
	///		Сохраняет состояния контекста в хранилище
	/// </summary>
	public int Save()
	{
		try
		{
			return this._dbContext.SaveChanges();
		}
		catch (Exception ex)
		{
			// Only the innermost exception is rethrown, so the outer DbUpdateException and its
			// entry details are dropped and the rethrow starts a new stack trace.
			while (ex.InnerException != null)
				ex = ex.InnerException;

			throw ex;
		}
	}

	/// <summary>
	///		Асинхронно сохраняет состояния контекста в хранилище
	/// </summary>
	public async Task<int> SaveAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			return await this._dbContext.SaveChangesAsync(cancellationToken);
		}
		catch (Exception ex)
		{
			// Same unwrapping as Save: callers see only the innermost database error.
			while (ex.InnerException != null)
				ex = ex.InnerException;

			throw ex;
		}
	}

	/// <summary>
	///		Выполняет добавление сущности <typeparamref name="TEntity"/> из модели <paramref name="model"/>
	/// </summary>
	/// <typeparam name="TModel">Тип модели</typeparam>
	/// <returns> Возвращает добавленую запись </returns>
	public TEntity Add<TModel>(TModel model)
		where TModel : IEntityFillable<TEntity>
	{
		var entity = model.ToEntity();



		this.DbSet.Add(entity);
		this.Save();

		return entity;
	}

	/// <summary>
	///		Выполняет добавление сущности <typeparamref name="TEntity"/> из модели <paramref name="model"/>
	/// </summary>
	/// <typeparam name="TModel">Тип модели</typeparam>
	/// <param name="model"></param>
	/// <param name="cancellationToken"></param>
	public async Task<TEntity> AddAsync<TModel>(TModel model, CancellationToken cancellationToken = default)
		where TModel : IEntityFillable<TEntity>
	{
		var entity = model.ToEntity();

		await this.DbSet.AddAsync(entity, cancellationToken);
		await this.SaveAsync(cancellationToken);

		return entity;
	}

	/// <summary>
	///		Выполняет добавление коллекции сущности <typeparamref name="TEntity"/> из моделей <paramref name="models"/>
	/// </summary>
	/// <typeparam name="TModel">Тип модели</typeparam>
	/// <returns> Возвращает добавленую запись </returns>
	public IReadOnlyCollection<TEntity> AddRange<TModel>(IEnumerable<TModel> models)
		where TModel : IEntityFillable<TEntity>
	{
		// Null or empty input returns an empty array without calling Save. Any() may enumerate a
		// lazy sequence once before the Select below enumerates it again.
		if (models == null || !models.Any())
			return Array.Empty<TEntity>();

		// ToList materialises the entities once, so the returned collection holds the same
		// instances the context tracks and, after Save, their generated keys.
		var entities = models
			.Select(m => m.ToEntity())
			.ToList();

		this.DbSet.AddRange(entities);
		this.Save();

		return entities;
	}

	/// <summary>
	///		Выполняет добавление коллекции сущности <typeparamref name="TEntity"/> из моделей <paramref name="models"/>
	/// </summary>
	/// <typeparam name="TModel">Тип модели</typeparam>
	/// <param name="models"></param>
	/// <param name="cancellationToken"></param>
	public async Task<IReadOnlyCollection<TEntity>> AddRangeAsync<TModel>(IEnumerable<TModel> models, CancellationToken cancellationToken = default)
		where TModel : IEntityFillable<TEntity>
	{
		if (models == null || !models.Any())
			return Array.Empty<TEntity>();

		var entities = models
			.Select(m => m.ToEntity())
			.ToList();

		await this.DbSet.AddRangeAsync(entities, cancellationToken);
		await this.SaveAsync(cancellationToken);

		return entities;
	}

	/// <summary>
	///		Обновляет запись на основе сущности из модели <paramref name="model"/>, проверяя её на существование по предикату <paramref name="predicate"/>
	/// </summary>
	/// <typeparam name="TModel">Тип модели</typeparam>
	public void Update<TModel>(Expression<Func<TEntity, bool>> predicate, TModel model, bool save = true)
		where TModel : IEntityFillable<TEntity>
	{
		// Looks up through ApplyUpdateTransformations and with tracking, so FillEntity changes are
		// detected by the context without an explicit Update call. When nothing matches, the
		// method returns silently and nothing is saved.
		var entity = this.ApplyUpdateTransformations(this.DbSet).FirstOrDefault(predicate);

		if (entity == null)
			return;

		model.FillEntity(entity);

		// With save false, the change stays pending in the context until a later Save or
		// SaveAsync, which lets several updates share one commit.
		if (save)
			this.Save();
	}

	/// <summary>
	///		Обновляет запись на основе сущности из модели <paramref name="model"/>, проверяя её на существование по предикату <paramref name="predicate"/>
	/// </summary>
	/// <typeparam name="TModel">Тип модели</typeparam>
	/// <param name="predicate"></param>
	/// <param name="model"></param>
	/// <param name="save"></param>
	/// <param name="cancellationToken"></param>
	/// <returns></returns>
	public async Task UpdateAsync<TModel>(Expression<Func<TEntity, bool>> predicate, TModel model, bool save = true, CancellationToken cancellationToken = default)
		where TModel : IEntityFillable<TEntity>
	{
		var entity = await this.ApplyUpdateTransformations(this.DbSet).FirstOrDefaultAsync(predicate, cancellationToken);

		if (entity == null)
			return;

		model.FillEntity(entity);

		if (save)
			await this.SaveAsync(cancellationToken);
	}

	/// <summary>
	///		Создает запись на основе сущности из модели <paramref name="model"/>, либо обновляет существующую запись, 
	///		проверяя её на существование по предикату <paramref name="predicate"/>, в зависимости от полей перечисленных в запросе
	/// </summary>
	/// <remarks>
	///		При существующей записи, обновляет её, при отсутствующей записи - создает новую
	/// </remarks>
	/// <typeparam name="TModel">Тип модели</typeparam>
	public TEntity Upsert<TModel>(Expression<Func<TEntity, bool>> predicate, TModel model, out bool created, bool save = true)
		where TModel : IEntityFillable<TEntity>
	{
		// Only the first match is updated; if the predicate matches several rows, the others are
		// left unchanged.
		var entity = this.ApplyUpdateTransformations(this.DbSet)
			.FirstOrDefault(predicate);

		if (entity == null)
		{
			entity = model.ToEntity();
			this.DbSet.Add(entity);
			created = true;
		}
		else
		{
			model.FillEntity(entity);
			created = false;
		}

		if (save)
			this.Save();

		return entity;
	}

	/// <summary>
	///		Создает запись на основе сущности из модели <paramref name="model"/>, либо обновляет существующую запись, 
	///		проверяя её на существование по предикату <paramref name="predicate"/>, в зависимости от полей перечисленных в запросе
	/// </summary>
	/// <remarks>
	///		При существующей записи, обновляет её, при отсутствующей записи - создает новую
	/// </remarks>
	/// <typeparam name="TModel">Тип модели</typeparam>
	public TEntity Upsert<TModel>(Expression<Func<TEntity, bool>> predicate, TModel model, bool save = true)
		where TModel : IEntityFillable<TEntity>
	{
		// Discards whether the record was created; use the overload with out created when the
		// caller needs to know.
		return this.Upsert(predicate, model, out _, save);
	}

	/// <summary>
	///		Создает запись на основе сущности из модели <paramref name="model"/>, либо обновляет существующую запись, 
	///		проверяя её на существование по предикату <paramref name="predicate"/>, в зависимости от полей перечисленных в запросе
	/// </summary>
	/// <remarks>
	///		При существующей записи, обновляет её, при отсутствующей записи - создает новую
	/// </remarks>
	/// <typeparam name="TModel">Тип модели</typeparam>
	/// <param name="predicate"></param>
	/// <param name="model"></param>
	/// <param name="save"></param>
	/// <param name="cancellationToken"></param>
	public async Task<TEntity> UpsertAsync<TModel>(Expression<Func<TEntity, bool>> predicate, TModel model, bool save = true, CancellationToken cancellationToken = default)
		where TModel : IEntityFillable<TEntity>
	{
		var entity = await this.ApplyUpdateTransformations(this.DbSet)
			.FirstOrDefaultAsync(predicate, cancellationToken);

		if (entity == null)
		{
			entity = model.ToEntity();
			await this.DbSet.AddAsync(entity, cancellationToken);
		}
		else
			model.FillEntity(entity);

		if (save)
			await this.SaveAsync(cancellationToken);

		return entity;
	}

	public async Task<ICollection<TEntity>> UpsertRangeAsync<TModel, TKey>(
		IEnumerable<TModel> models,
		Func<TModel, TKey> modelKeySelector,
		Func<TEntity, TKey> entityKeySelector,
		Func<ICollection<TKey>, Expression<Func<TEntity, bool>>> existingExpression,
		CancellationToken cancellationToken = default)
		where TModel : IEntityFillable<TEntity>
	{
		// Models sharing a key are grouped, so each key yields exactly one entity and every model
		// in the group is applied to it in input order; later models overwrite fields set by
		// earlier ones.
		var modelKeyGroup = models.GroupBy(modelKeySelector)
			.ToDictionary(e => e.Key, e => e.AsEnumerable());

		var existingExpr = existingExpression(modelKeyGroup.Keys);
		// ToDictionaryAsync throws if two loaded rows map to the same entityKeySelector value, so
		// the key must identify at most one row among those matched by existingExpression.
		var existing = await this.ApplyUpdateTransformations(this.DbSet)
			.Where(existingExpr)
			.ToDictionaryAsync(entityKeySelector, cancellationToken);

		var affected = new HashSet<TEntity>();

		foreach (var (key, modelsForKey) in modelKeyGroup)
		{
			if (!existing.TryGetValue(key, out var entity))
			{
				// A new entity here is built with the parameterless constructor and filled by
				// FillEntity, not by ToEntity as in Upsert, so any defaults ToEntity would set are
				// not applied on this path.
				entity = new TEntity();
				foreach (var model in modelsForKey)
					model.FillEntity(entity);

				this.DbSet.Add(entity);
			}
			else
				foreach (var model in modelsForKey)
					model.FillEntity(entity);

			affected.Add(entity);
		}

		// Save runs once for all keys, so inserts and updates either all reach the database in one
		// call or none do; an empty models sequence still queries with an empty key set and saves
		// nothing.
		await this.SaveAsync(cancellationToken);

		return affected;
	}

	/// <summary>
	///		Выполняет полное удаление объектов согласно фильтрации
	/// </summary>
	/// <returns>Число затронутых объектов</returns>
	/// <param name="selector">Фильтр выборки элементов. Если значение фильтра не указано, будут удалены все объекты типа <typeparamref name="TEntity"/></param>
	public int HardDeleteRange(Expression<Func<TEntity, bool>>? selector = null)
	{
		// A null selector matches every row, so calling without arguments deletes the whole table.
		selector ??= e => true;

		// Rows are loaded into memory before removal, so deleting N rows costs one select plus N
		// deletes issued by Save; the returned count is every change Save writes, including other
		// pending changes in the context.
		var list = this.DbSet.Where(selector)
			.ToList();

		this.DbSet.RemoveRange(list);
		return this.Save();
	}

	/// <summary>
	///		Выполняет полное удаление объектов согласно фильтрации
	/// </summary>
	/// <returns>Число затронутых объектов</returns>
	/// <param name="query">Фильтр выборки элементов. Если значение фильтра не указано, будут удалены все объекты типа <typeparamref name="TEntity"/></param>
	/// <param name="cancellationToken"></param>
	public async Task<int> HardDeleteRangeAsync(IEntityQueryable<TEntity> query, CancellationToken cancellationToken = default)
	{
		// Unlike the selector overload, there is no null default here; the query model must be
		// supplied.
		var list = await query.MakeQuery(this.DbSet)
			.ToListAsync(cancellationToken);

		this.DbSet.RemoveRange(list);
		return await this.SaveAsync(cancellationToken);
	}

	/// <summary>
	///		Выполняет полное удаление объектов согласно фильтрации
	/// </summary>
	/// <returns>Число затронутых объектов</returns>
	/// <param name="selector">Фильтр выборки элементов. Если значение фильтра не указано, будут удалены все объекты типа <typeparamref name="TEntity"/></param>
	/// <param name="cancellationToken"></param>
	public async Task<int> HardDeleteRangeAsync(Expression<Func<TEntity, bool>>? selector = null, CancellationToken cancellationToken = default)
	{
		selector ??= e => true;

		var list = await this.DbSet
			.Where(selector)
			.ToListAsync(cancellationToken);

		this.DbSet.RemoveRange(list);
		return await this.SaveAsync(cancellationToken);
	}

	#region Транзакции
	/// <summary>
	///   Инициирует новую транзакцию
	/// </summary>
	/// <returns>Обертка для транзакции</returns>
	public IDbContextTransaction BeginTransaction()
	{
		// The transaction belongs to the shared context, so Save calls made through this
		// repository before it is committed or disposed run inside it.
		return this._dbContext.Database.BeginTransaction();
	}
	#endregion
}
