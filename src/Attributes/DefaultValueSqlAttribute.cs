using System;

namespace DrasaFen.ProjectBase.EntityFramework.Attributes;

/// <summary>
/// Определяет значение по умолчанию для значения свойства.
/// Это может быть использовано при построении модели для настройки
/// источника служебного значения.
/// Значение может быть выражение, например <c>(GETDATE(), SUSER_NAME(), NEWSEQUENTIALID())</c>.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DefaultValueSqlAttribute : Attribute
{
	/// <summary>
	/// DefaultValueSql.
	/// </summary>
	public string Expression { get; }

	/// <summary>
	/// Инициализирует новый экземпляр класса <see cref="DefaultValueSqlAttribute" />.
	/// </summary>
	/// <param name="expression">The default value.</param>
	public DefaultValueSqlAttribute(string expression)
	{
		// The text goes into the column default as given; the attribute does not check it.
		Expression = expression;
	}
}
