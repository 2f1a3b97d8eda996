/*
 * Contract for populating an object from a given entity's values.
 */
namespace DrasaFen.ProjectBase.EntityFramework.Models;
public interface IEntityLoadable<TEntity>
    where TEntity : class {
  void LoadFromEntity(TEntity entity);
}
