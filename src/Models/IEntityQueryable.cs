/*
 * Contract for deriving a filtered or shaped query from an entity source.
 */
namespace DrasaFen.ProjectBase.EntityFramework.Models;
public interface IEntityQueryable<TEntity>
    where TEntity : class {
  IQueryable<TEntity> MakeQuery(IQueryable<TEntity> dataSource);
}
