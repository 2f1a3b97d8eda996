using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;

namespace DrasaFen.ProjectBase.Core.Utils;

/// <summary>
/// Common helpers over types.
/// </summary>
public static class CoreUtils
{
	/// <summary>
	/// The table name given by the <see cref="TableAttribute"/> of <typeparamref name="T"/>, or null where it has none.
	/// </summary>
	public static string? GetTableName<T>()
	{
		return typeof(T).GetCustomAttribute<TableAttribute>()?.Name;
	}
}
