using System.ComponentModel;
using System.Globalization;

namespace DrasaFen.ProjectBase.Core.Extensions;

/// <summary>
/// Extension methods for values and types.
/// </summary>
public static class ObjectExtensions
{
	/// <summary>
	/// Converts the value to <paramref name="type"/> (a nullable type as its underlying type):
	/// a value of the type stays as it is, an <see cref="IConvertible"/> value converts with the
	/// invariant culture, and anything else through the type's <see cref="TypeConverter"/>.
	/// </summary>
	/// <returns>false, where the value can't be converted.</returns>
	public static bool TryConvertTo(this object? value, Type type, out object? result)
	{
		type = Nullable.GetUnderlyingType(type) ?? type;
		try
		{
			if (type.IsInstanceOfType(value))
				result = value;
			else if (value is IConvertible convertible && type.IsAssignableTo<IConvertible>())
				result = convertible.ToType(type, CultureInfo.InvariantCulture);
			else
				result = TypeDescriptor.GetConverter(type).ConvertFrom(null, CultureInfo.InvariantCulture, value!);

			return true;
		}
		catch
		{
			result = null;
			return false;
		}
	}

	/// <summary>
	/// The value where it is a <typeparamref name="T"/>, else default.
	/// </summary>
	public static T? CastOrDefault<T>(this object? value)
	{
		return value is T t ? t : default;
	}

	/// <summary>
	/// Whether a value of the type can be assigned to <typeparamref name="T"/>.
	/// </summary>
	public static bool IsAssignableTo<T>(this Type type)
	{
		return type.IsAssignableTo(typeof(T));
	}
}
