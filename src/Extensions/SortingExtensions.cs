/*
 * Sorts an IQueryable from text by building OrderBy/ThenBy calls with expression trees. The
 * overloads that take a direction first rewrite the column list into "Column DIR, ..." form. The
 * string overload then parses each item, resolves its property or field path on T by name, and
 * chains the sort calls onto the query expression.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using DrasaFen.ProjectBase.Core.Extensions;
using DrasaFen.ProjectBase.EntityFramework.Enums;
using DrasaFen.ProjectBase.EntityFramework.Models;

namespace DrasaFen.ProjectBase.EntityFramework.Extensions;

public static class SortingExtensions
{
	#region search
	/// <summary>
	/// Appends the parsed, upper-cased direction to every comma-separated column. If direct parses
	/// to Desc, "Name, Address.City" becomes Name DESC and Address.City DESC, joined with commas. A
	/// null or empty column list gives an empty string, which the string overload treats as "no
	/// sorting".
	/// </summary>
	private static string SetDirection(string direct, string? query = null)
	{
		direct = direct.ParseEnumOrDefault<SortDirection>().ToString().ToUpper();

		if (!string.IsNullOrEmpty(query))
			return query
				.Split(',')
				.Select(e => e.Trim() + " " + direct)
				.Join(", ");

		return string.Empty;
	}

	public static IQueryable<T> OrderBy<T>(this IQueryable<T> source, BaseQueryModel query)
	{
		return source.OrderBy(SetDirection(query.SortDir, query.SortBy));
	}

	public static IQueryable<T> OrderBy<T>(this IQueryable<T> source, SortDirection direct, string? query = null)
	{
		return source.OrderBy(SetDirection(direct.ToString(), query));
	}

	public static IQueryable<T> OrderBy<T>(this IQueryable<T> source, string direct, string? query = null)
	{
		return source.OrderBy(SetDirection(direct, query));
	}

	/// <inheritdoc/>
	public static IQueryable<T> OrderBy<T>(this IQueryable<T> source, string orderByStrValues)
	{
		// An empty column list returns the source unchanged.
		if (string.IsNullOrEmpty(orderByStrValues))
			return source;

		var resultExpression = source.Expression;
		var strOrderMethod = "OrderBy";
		var strOrderMethodDesc = "OrderByDescending";

		var orderBys = orderByStrValues.Split(',').Select(e => e.Trim()).ToList();
		foreach (var orderBy in orderBys)
		{
			// An item is descending when its upper-cased text ends with DESC. Otherwise it is
			// ascending, so "Name asc" and plain "Name" sort the same way.
			var orderMethodName = orderBy.ToUpper().EndsWith("DESC") ? strOrderMethodDesc : strOrderMethod;
			// Only the first space-separated token names the member, so "Name desc" yields "Name".
			var propOrFieldName = orderBy.Split(' ')[0].Trim(); // safely skip "asc"/"desc"
			var type = typeof(T);

			var parameter = Expression.Parameter(type, "p");
			MemberInfo? memberOrProp = null;
			MemberExpression? propertyAccess;

			// A dotted path is walked one segment at a time, each segment resolved on the previous
			// member's type. If any segment is missing, the whole item is skipped.
			if (propOrFieldName.Contains('.'))
			{
				// support to be sorted on child fields. 
				var childProperties = propOrFieldName.Split('.');
				memberOrProp = SearchMember(typeof(T), childProperties[0]);

				// Exit if the member does not exist on the target
				if (memberOrProp == null)
					continue;

				propertyAccess = Expression.MakeMemberAccess(parameter, memberOrProp);

				for (int i = 1; i < childProperties.Length; i++)
				{
					memberOrProp = SearchMember(memberOrProp.GetMemberType(), childProperties[i]);

					// Exit if the member does not exist on the target
					if (memberOrProp == null)
						break;

					propertyAccess = Expression.MakeMemberAccess(propertyAccess, memberOrProp);
				}

				if (memberOrProp == null)
					continue;
			}
			else
			{
				memberOrProp = SearchMember(type, propOrFieldName);

				// Exit if the member does not exist on the target
				if (memberOrProp == null)
					continue;

				propertyAccess = Expression.MakeMemberAccess(parameter, memberOrProp);
			}

			var orderByExp = Expression.Lambda(propertyAccess, parameter);
			// Calls Queryable.OrderBy or ThenBy with T and the member's type as generic arguments.
			// Quote keeps the lambda as an expression tree, so the query provider can translate
			// it. For example, "Name desc, Address.City" becomes OrderByDescending(p =>
			// p.Name).ThenBy(p => p.Address.City).
			resultExpression = Expression.Call(typeof(Queryable), orderMethodName, new[] { type, memberOrProp.GetMemberType() }, resultExpression, Expression.Quote(orderByExp));

			// The switch to ThenBy happens only after a member is actually applied, so skipped
			// items never leave the chain without an initial OrderBy.
			strOrderMethod = "ThenBy";
			strOrderMethodDesc = "ThenByDescending";
		}

		// If no item resolved, resultExpression is still source.Expression, and the result is an
		// equivalent query.
		return source.Provider.CreateQuery<T>(resultExpression);
	}

	/// <summary>
	/// The member can only be a field or a property. Any other kind, such as a method found by
	/// name, throws InvalidOperationException.
	/// </summary>
	private static Type GetMemberType(this MemberInfo member)
	{
		return member.MemberType switch
		{
			MemberTypes.Field => ((FieldInfo)member).FieldType,
			MemberTypes.Property => ((PropertyInfo)member).PropertyType,
			_ => throw new InvalidOperationException("Member '" + member?.Name + "' is neither property nor field"),
		};
	}

	/// <summary>
	/// Matches public members by name, ignoring case under the current culture, and returns the
	/// first match. A null type, passed when a parent member's type is null, gives null.
	/// </summary>
	private static MemberInfo? SearchMember(Type? type, string propertyName)
	{
		if (type == null)
			return null;

		return type.GetMembers().FirstOrDefault(e => string.Equals(e.Name, propertyName, StringComparison.CurrentCultureIgnoreCase));
	}
	#endregion search
}
