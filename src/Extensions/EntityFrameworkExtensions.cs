using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

using DrasaFen.ProjectBase.EntityFramework.Attributes;

namespace DrasaFen.ProjectBase.EntityFramework.Extensions;

/// <summary>
/// Функции расширения для entity framework.
/// </summary>
public static class EntityFrameworkExtensions
{
	/// <summary>
	/// Добавить тип сущности в модель, если не существует.
	/// </summary>
	public static void AddEntityType<TEntity>(this IMutableModel model)
	{
		// Skips the add when the CLR type is already mapped, so repeated calls are harmless.
		if (model.GetEntityTypes().Any(e => e.ClrType == typeof(TEntity)))
			return;

		model.AddEntityType(typeof(TEntity));
	}
		
	/// <summary>
	/// Применить DefaultValue атрибуты для правил моделей. 
	/// </summary>
	/// <param name="builder">Построитель.</param>
	/// <returns>Построитель, переданый в параметре.</returns>
	public static ModelBuilder ApplyDefaultValueAttributes(this ModelBuilder builder)
	{
		// Call this after all entity types are registered; types added later get no defaults.
		var entityTypes = builder.Model.GetEntityTypes().ToList();
		if (entityTypes.Count < 1)
		{
			return builder;
		}

		foreach (var entityType in entityTypes)
		{
			foreach (var property in entityType.GetProperties())
			{
				//Задать обычные значения по-умолчанию.
				var defaultValueAttribute = property.PropertyInfo?.GetCustomAttribute<DefaultValueAttribute>();
				// Generated columns are skipped, since a constant default would clash with the
				// database producing the value.
				if (defaultValueAttribute != null && property.ValueGenerated == ValueGenerated.Never)
					property.SetDefaultValue(defaultValueAttribute.Value);

				//Задать динамические значения по-умолчанию.
				var defaultValueSqlAttribute = property.PropertyInfo?.GetCustomAttribute<DefaultValueSqlAttribute>();
				// Keys are let through even when generated, so an SQL default such as a sequential
				// id can feed an identity key.
				if (defaultValueSqlAttribute is not null && (property.ValueGenerated == ValueGenerated.Never || property.IsKey()))
					property.SetDefaultValueSql(defaultValueSqlAttribute.Expression);
			}
		}
		return builder;
	}
}
