/*
 * Direction values for ordering query results: ascending or descending.
 */
namespace DrasaFen.ProjectBase.EntityFramework.Enums;
public enum SortDirection {
  Asc,
  Desc
}
