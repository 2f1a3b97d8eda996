/*
 * Validates ItemQuery without services, checking that enum texts must name known members and that
 * Page and PerPage must stay in range.
 */
using System.ComponentModel.DataAnnotations;

namespace DrasaFen.ProjectBase.EntityFramework.Tests;

public class QueryModelValidationTests
{
	private static List<ValidationResult> Validate(ItemQuery query)
	{
		var results = new List<ValidationResult>();
		Validator.TryValidateObject(query, new ValidationContext(query), results, true);
		return results;
	}

	[Fact]
	public void QueryModelAcceptsKnownEnumTextAndRejectsTheRest()
	{
		Assert.Empty(Validate(new ItemQuery { SortDir = "desc", PagerMode = "HasNext" }));
		Assert.Empty(Validate(new ItemQuery()));

		// Each of the four wrong values yields its own error, one per member.
		var errors = Validate(new ItemQuery { SortDir = "sideways", PagerMode = "pages", Page = 0, PerPage = 501 });

		Assert.Equal(
			["Page", "PagerMode", "PerPage", "SortDir"],
			errors.SelectMany(e => e.MemberNames).Order());
		Assert.Equal(
			"The value is invalid.",
			errors.Single(e => e.MemberNames.Contains("SortDir")).ErrorMessage);
	}
}
