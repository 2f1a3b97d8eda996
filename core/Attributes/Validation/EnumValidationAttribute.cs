using System.ComponentModel.DataAnnotations;

using DrasaFen.ProjectBase.Core.Extensions;
using DrasaFen.ProjectBase.Core.Properties;

namespace DrasaFen.ProjectBase.Core.Attributes.Validation;

/// <summary>
/// Validates that a text names a member of an enum, case ignored. Empty text passes where a
/// default value is given or the value is nullable.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public class EnumValidationAttribute : ValidationAttribute
{
	private readonly Type _enumType;
	private readonly bool _emptyAllowed;

	public EnumValidationAttribute(Type enumType, object? defaultValue, bool nullable, Type? errorMessageResourceType, string? errorMessageResourceName)
		: base(() => ValidationStrings.Common_Error_Invalid)
	{
		_enumType = enumType;
		_emptyAllowed = defaultValue is not null || nullable;
		// Setting the resource pair replaces the default message, so it is set only where given.
		if (errorMessageResourceName is not null)
		{
			ErrorMessageResourceType = errorMessageResourceType;
			ErrorMessageResourceName = errorMessageResourceName;
		}
	}

	protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
	{
		var memberNames = validationContext.MemberName?.AsSingleElementEnumerable();
		var text = value?.ToString();

		if (string.IsNullOrEmpty(text))
		{
			if (_emptyAllowed)
				return ValidationResult.Success;

			return new ValidationResult(ValidationStrings.Common_Error_RequiredFmt.Format(validationContext.DisplayName), memberNames);
		}

		if (Enum.TryParse(_enumType, text, true, out var member) && Enum.IsDefined(_enumType, member))
			return ValidationResult.Success;

		return new ValidationResult(FormatErrorMessage(validationContext.DisplayName), memberNames);
	}
}
