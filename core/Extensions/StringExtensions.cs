namespace DrasaFen.ProjectBase.Core.Extensions;

/// <summary>
/// Extension methods for text.
/// </summary>
public static class StringExtensions
{
	/// <summary>
	/// Formats the text with the arguments, as <see cref="string.Format(string, object?[])"/>.
	/// </summary>
	public static string Format(this string format, params object?[] args)
	{
		return string.Format(format, args);
	}

	/// <summary>
	/// The enum member that the text names, case ignored; null for null, empty or unknown text
	/// and for a number that is no member.
	/// </summary>
	public static T? ParseEnum<T>(this string? text)
		where T : struct, Enum
	{
		if (Enum.TryParse<T>(text, true, out var result) && Enum.IsDefined(result))
			return result;

		return null;
	}

	/// <summary>
	/// As <see cref="ParseEnum{T}(string?)"/>, with the default member where that gives null.
	/// </summary>
	public static T ParseEnumOrDefault<T>(this string? text)
		where T : struct, Enum
	{
		return text.ParseEnum<T>() ?? default;
	}
}
