/*
 * Contract for copying an object's values onto a given entity.
 */
namespace DrasaFen.ProjectBase.EntityFramework.Models;
public interface IEntityFillable<TEntity>
    where TEntity : class, new() {
  void FillEntity(TEntity entity);
}
