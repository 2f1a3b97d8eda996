/*
 * Adds paging to the sort settings: a page number of at least 1, a page size limited to 1..500,
 * and a pager mode string parsed into PagerModes.
 */
using System.ComponentModel.DataAnnotations;

using DrasaFen.ProjectBase.Core.Attributes.Validation;
using DrasaFen.ProjectBase.Core.Extensions;

namespace DrasaFen.ProjectBase.EntityFramework.Models;

public abstract class PagedQueryModel : BaseQueryModel
{
	public const int DefPerPage = 15;
	public const int DefPage = 1;


	[EnumValidation(typeof(PagerModes), nameof(PagerModes.TotalCount), false, null, null)]
	public virtual string? PagerMode { get; set; }

	public virtual PagerModes GetPagerModeParsed()
	{
		// If parsing yields null, default selects TotalCount, the first enum member.
		return PagerMode.ParseEnum<PagerModes>() ?? default;
	}

	public enum PagerModes
	{
		TotalCount,
		HasNext
	}


	[Range(1, int.MaxValue)]
	public virtual int Page { get; set; } = DefPage;

	[Range(1, 500)]
	public virtual int PerPage { get; set; } = DefPerPage;
}
