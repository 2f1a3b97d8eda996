using System.Collections;

namespace DrasaFen.ProjectBase.Core.Extensions;

/// <summary>
/// Extension methods for sequences.
/// </summary>
public static class EnumerableExtensions
{
	/// <summary>
	/// A sequence of the one item.
	/// </summary>
	public static IEnumerable<T> AsSingleElementEnumerable<T>(this T item)
	{
		return [item];
	}

	/// <summary>
	/// A <see cref="List{T}"/> of <paramref name="elementType"/> holding the items.
	/// </summary>
	public static IList ToTypedList(this IEnumerable values, Type elementType)
	{
		var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
		foreach (var value in values)
			list.Add(value);

		return list;
	}

	/// <summary>
	/// Joins the items into one text, as <see cref="string.Join{T}(string?, IEnumerable{T})"/>.
	/// </summary>
	public static string Join<T>(this IEnumerable<T> items, string separator)
	{
		return string.Join(separator, items);
	}

	/// <summary>
	/// The item, then <paramref name="next"/> of it, and on until null.
	/// </summary>
	public static IEnumerable<T> SelectRecursive<T>(this T? item, Func<T?, T?> next)
		where T : class
	{
		for (var current = item; current is not null; current = next(current))
			yield return current;
	}
}
