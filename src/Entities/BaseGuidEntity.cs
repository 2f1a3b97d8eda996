using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DrasaFen.ProjectBase.EntityFramework.Entities;

/// <summary>
/// Сущность базы данных.
/// </summary>
public abstract class BaseGuidEntity
{
	/// <summary>
	/// Идентификатор сущности.
	/// </summary>
	[Key]
	[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
	public Guid Id { get; set; }
}
