/*
 * Holds a query's sort settings: a column list and a direction string that is validated against
 * SortDirection and parsed when needed.
 */
using DrasaFen.ProjectBase.Core.Attributes.Validation;
using DrasaFen.ProjectBase.Core.Extensions;
using DrasaFen.ProjectBase.EntityFramework.Enums;

namespace DrasaFen.ProjectBase.EntityFramework.Models;

public abstract class BaseQueryModel
{
	public abstract string? SortBy { get; set; }

	[EnumValidation(typeof(SortDirection), SortDirection.Asc, false, null, null)]
	public virtual string? SortDir { get; set; }


	public SortDirection? GetSortDirParsed()
	{
		return SortDir?.ParseEnum<SortDirection>();
	}

	/// <summary>
	/// True only when SortDir parses to Desc. A null SortDir gives a null result and therefore
	/// false.
	/// </summary>
	protected bool IsDescending
	{
		get
		{
			return GetSortDirParsed() == SortDirection.Desc;
		}
	}
}
