/*
 * Checks that a property or parameter value, or each element of a collection value, matches a
 * value of one entity property stored in the database. The constructors resolve that entity
 * property and, optionally, a static filter expression. IsValid sorts the input into empty, single
 * or collection, converts each value to the property type, then reaches the generic query methods
 * through reflection. GetQueryable finds the DbContext for the entity type through a static map,
 * which is built by scanning loaded assemblies and resolving contexts from the validation
 * context's services. The optional filter is applied before the property is selected and compared.
 */
using DrasaFen.ProjectBase.Core.Extensions;
using DrasaFen.ProjectBase.Core.Properties;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace DrasaFen.ProjectBase.EntityFramework.Attributes.Validation;
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
public class DatabaseExistionValidationAttribute : ValidationAttribute {
  /// <summary>
  /// Optional filter of type Expression&lt;Func&lt;entity, bool&gt;&gt;; it stays null when the
  /// first constructor is used.
  /// </summary>
  private readonly Expression? _expressionPredicate;
  private readonly PropertyInfo _property;
  private readonly Type _entityType;
  /// <summary>
  /// When true, empty input passes validation instead of producing a required error.
  /// </summary>
  private readonly bool _nullable;
  public DatabaseExistionValidationAttribute(Type entityType, string propertyName, bool nullable = false) {
    // Only public instance properties are found here, and an unknown name fails when the attribute
    // is constructed.
    _property = entityType.GetProperty(propertyName) ?? throw new ArgumentException("Invalid property name specified " + propertyName, nameof(propertyName));
    _entityType = entityType;
    _nullable = nullable;
  }
  public DatabaseExistionValidationAttribute(Type entityType, string propertyName,
      Type expressionPredicateType, string expressionPredicateName,
      bool nullable = false) :
      this(entityType, propertyName, nullable) {
    // Looks for the named public and non-public static members, reading each with a null target;
    // any getter that throws yields null.
    var memberValues = _staticMemberBindingFlags
        .SelectMany(e => {
          return expressionPredicateType.GetMember(expressionPredicateName, e);
        })
        .Select(e => {
          try {
            return e switch {
              PropertyInfo i => i.GetValue(null),
              FieldInfo f => f.GetValue(null),
              _ => null
            };
          } catch {
            return null;
          }
        });
    var funcType = typeof(Func<,>).MakeGenericType(_entityType, typeof(bool));
    var exprType = typeof(Expression<>).MakeGenericType(funcType);
    // Takes the first member value whose runtime type fits the entity's predicate type; otherwise
    // construction fails.
    _expressionPredicate = memberValues.OfType<Expression>()
        .FirstOrDefault(e => e.GetType().IsAssignableTo(exprType))
        ?? throw new MissingMemberException($"Member \"{expressionPredicateName}\" is not present in type \"{expressionPredicateType.FullName}\" or is not static property or field assignable to Expression<Func<{_entityType.FullName}, bool>>");
  }

  private static readonly BindingFlags[] _staticMemberBindingFlags = [BindingFlags.Static | BindingFlags.Public, BindingFlags.Static | BindingFlags.NonPublic];
  /// <summary>
  /// Builds the lambda e =&gt; e.propertyName, used to project entities down to the checked
  /// property.
  /// </summary>
  private static Expression<Func<T, TKey>> MakeSelectorExpression<T, TKey>(string propertyName) {
    var parameter = Expression.Parameter(typeof(T), "e");
    var body = Expression.PropertyOrField(parameter, propertyName);
    return Expression.Lambda<Func<T, TKey>>(body, parameter);
  }
  /// <summary>
  /// Shared by every attribute instance. It maps each entity CLR type to the DbContext type whose
  /// model contains it.
  /// </summary>
  private static readonly Dictionary<Type, Type> _entityToDbContext = [];

  private IQueryable<TEntity> GetQueryable<TEntity>(IServiceProvider provider)
      where TEntity : class {
    var logger = provider.GetRequiredService<ILogger<DatabaseExistionValidationAttribute>>();
    // The emptiness check, the fill and the lookup share one lock, so a concurrent first call
    // waits until the map is complete.
    Type? contextType;
    lock (_entityToDbContext) {
      // If no context resolves, the map stays empty and the scan runs again on the next call.
      if (_entityToDbContext.Count < 1) {
        logger.LogDebug("Gathering entity type to context type relations");
        var dbContextTypes = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(e => e.GetTypes())
            .Where(e => e.IsAssignableTo<DbContext>() && e.IsClass && !e.IsAbstract)
            .ToList();
        foreach (var dbContextType in dbContextTypes) {
          // Context types that are not registered with this provider are skipped.
          if (provider.GetService(dbContextType) is not DbContext dbc) {
            logger.LogDebug("DbContext '{FullName}' can not be got from service provider", dbContextType.FullName);
            continue;
          }
          foreach (var e in dbc.Model.GetEntityTypes()) {
            logger.LogDebug("Resolved DbContext '{FullName1}' for entity '{FullName2}'", dbContextType.FullName, e.ClrType.FullName);
            // If several contexts model the same entity, the last one scanned wins.
            _entityToDbContext[e.ClrType] = dbContextType;
          }
        }
      }
      _entityToDbContext.TryGetValue(_entityType, out contextType);
    }
    if (contextType is not null) {
      if (provider.GetService(contextType) is DbContext dbc) {
        // Read-only existence queries, so change tracking is turned off.
        return dbc.Set<TEntity>().AsNoTracking();
      }
    }
    // Reached when the entity type is unmapped or its context cannot be resolved from this
    // provider.
    throw new InvalidOperationException($"No context matches entity type \"{_entityType.FullName}\"");
  }
  private IQueryable<TEntity> ApplyPredicate<TEntity>(IQueryable<TEntity> queryable)
      where TEntity : class {
    // The cast succeeds when the stored filter's type matches TEntity, which the constructor's
    // type check arranges.
    if (_expressionPredicate is Expression<Func<TEntity, bool>> predicate) {
      return queryable.Where(predicate);
    }
    return queryable;
  }
  private bool CheckExists<TEntity, TProperty>(IServiceProvider provider, TProperty value)
      where TEntity : class {
    var queryable = GetQueryable<TEntity>(provider);
    var selector = MakeSelectorExpression<TEntity, TProperty>(_property.Name);
    var properties = ApplyPredicate(queryable)
      .Select(selector)
      ;
    // Builds e => e.Equals((object)holder.value). The value is read as a member of an object
    // constant, much as a captured variable would be, rather than as a bare constant.
    var paramExpr = Expression.Parameter(typeof(TProperty), "e");
    var body = Expression.Call(paramExpr, typeof(object).GetMethod(nameof(object.Equals), [typeof(object)])!, Expression.Convert(Expression.PropertyOrField(Expression.Constant(new { value }), nameof(value)), typeof(object)));
    var eqLambda = Expression.Lambda<Func<TProperty, bool>>(body, paramExpr);
    return properties
        .Where(eqLambda)
        .Any();
  }
  private bool CheckExistsNonGeneric(IServiceProvider provider, object value) {
    // Finds the private generic CheckExists by name and closes it over the entity type and the
    // property type, both known only at runtime.
    var checkMethod = GetType().GetMethod("CheckExists", BindingFlags.Instance | BindingFlags.NonPublic)!;
    checkMethod = checkMethod.MakeGenericMethod(_entityType, _property.PropertyType);
    // Invoke returns the bool boxed; any other result counts as not found.
    return checkMethod.Invoke(this, [provider, value]) is bool b && b;
  }
  private List<TProperty> GetMissingValues<TEntity, TProperty>(IServiceProvider provider, ICollection<TProperty> values)
      where TEntity : class {
    var queryable = GetQueryable<TEntity>(provider);
    var selector = MakeSelectorExpression<TEntity, TProperty>(_property.Name);
    var foundValues = ApplyPredicate(queryable)
      .Select(selector)
      .Where(e => values.Contains(e));
    // Except is set-based, so duplicates collapse. For example, with request [1, 2, 2, 5] and
    // stored 1 and 5, the result is [2].
    return values.Except(foundValues.AsEnumerable())
      .ToList();
  }
  private IList GetMissingValuesNonGeneric(IServiceProvider provider, ICollection<object> values) {
    var getMissingValuesMethod = GetType().GetMethod("GetMissingValues", BindingFlags.Instance | BindingFlags.NonPublic)!.MakeGenericMethod(_entityType, _property.PropertyType);
    // Gives the reflected call a list of the property type, matching its ICollection<TProperty>
    // parameter.
    var typedList = values.ToTypedList(_property.PropertyType);
    return getMissingValuesMethod.Invoke(this, [provider, typedList]) as IList ?? throw new InvalidOperationException();
  }
  protected override ValidationResult? IsValid(object? value, ValidationContext validationContext) {
    // Strings are enumerable but are kept as single values; other enumerables are validated
    // element by element.
    var values = (value is string ? null : value as IEnumerable)?.Cast<object>();
    // A zero numeric value counts as empty. For example, an int key with value 0 gives a required
    // error unless the attribute is nullable.
    var isNullOrEmpty =
        string.IsNullOrEmpty(value?.ToString()) ||
        (_property.PropertyType.IsAssignableTo(typeof(int)) && int.TryParse(value?.ToString(), out var n) && n == 0) ||
        (_property.PropertyType.IsAssignableTo(typeof(long)) && long.TryParse(value?.ToString(), out var l) && l == 0) ||
        (_property.PropertyType.IsAssignableTo(typeof(float)) && double.TryParse(value?.ToString(), out var f) && f == 0) ||
        (_property.PropertyType.IsAssignableTo(typeof(double)) && double.TryParse(value?.ToString(), out var d) && d == 0) ||
        (_property.PropertyType.IsAssignableTo(typeof(decimal)) && double.TryParse(value?.ToString(), out var m) && m == 0) ||
        values is not null && !values.Any()
        ;
    if (isNullOrEmpty && _nullable) {
      return ValidationResult.Success;
    }
    if (isNullOrEmpty && !_nullable) {
      return new ValidationResult(ValidationStrings.Common_Error_RequiredFmt.Format(validationContext?.MemberName ?? _property.Name));
    }
    if (values is null) {
      // A value that cannot be converted to the property type gets an invalid error, tied to the
      // member name when there is one.
      if (!value.TryConvertTo(_property.PropertyType, out object? typedValue)) {
        if (string.IsNullOrEmpty(validationContext.MemberName)) {
          return new ValidationResult(ValidationStrings.Common_Error_Invalid);
        }
        return new ValidationResult(ValidationStrings.Common_Error_Invalid, validationContext.MemberName.AsSingleElementEnumerable());
      }
      // ValidationContext acts as the IServiceProvider, so contexts come from the validation's
      // services.
      if (CheckExistsNonGeneric(validationContext, typedValue)) {
        return ValidationResult.Success;
      }
      // The error message format receives the original, unconverted value.
      var error = ErrorMessageString?.Format(value);
      if (string.IsNullOrEmpty(validationContext.MemberName)) {
        return new ValidationResult(error);
      }
      return new ValidationResult(error, validationContext.MemberName.AsSingleElementEnumerable());
    } else {
      //multiple
      var resolvedValues = new List<object?>();
      // The index builds member names such as "Ids[2]" for the first element that fails
      // conversion.
      foreach (var (e, i) in values.Select((e, i) => (e, i))) {
        if (e.TryConvertTo(_property.PropertyType, out object? result)) {
          resolvedValues.Add(result);
        } else {
          return new ValidationResult(ValidationStrings.Common_Error_Invalid, $"{validationContext.MemberName}[{i}]".AsSingleElementEnumerable());
        }
      }
      // A conversion failure on any element stops validation before the database is queried.
      var missingValues = GetMissingValuesNonGeneric(validationContext, resolvedValues);
      if (missingValues.Count > 0) {
        // Missing values are joined with "; ", so stored 1 and 5 against request 1, 2, 7 reports
        // "2; 7".
        var error = ErrorMessageString?.Format(missingValues.Cast<object>().Join("; "));
        if (string.IsNullOrEmpty(validationContext.MemberName)) {
          return new ValidationResult(error);
        }
        return new ValidationResult(error, validationContext.MemberName.AsSingleElementEnumerable());
      }
    }
    return ValidationResult.Success;
  }
}
