// Stand-in for Kendo.Mvc's QueryableExtensions, which no registry here serves: applies a
// DataSourceRequest to a query through LINQ expressions that a query provider can translate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Kendo.Mvc.Infrastructure;
using Kendo.Mvc.Infrastructure.Implementation;
using Kendo.Mvc.UI;

namespace Kendo.Mvc.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>
        /// Filters the query, counts and aggregates the filtered rows, sorts them (the groups'
        /// members first), takes the page and groups its rows.
        /// </summary>
        public static DataSourceResult ToDataSourceResult(this IQueryable source, DataSourceRequest request)
        {
            ParameterExpression row = Expression.Parameter(source.ElementType, "row");
            IQueryable query = source;
            foreach (IFilterDescriptor filter in request.Filters)
            {
                query = Apply(query, "Where", Expression.Lambda(Predicate(row, filter), row));
            }

            DataSourceResult result = new()
            {
                Total = query.Provider.Execute<int>(
                    Expression.Call(typeof(Queryable), "Count", [query.ElementType], query.Expression))
            };
            if (request.Aggregates.Count > 0)
            {
                result.AggregateResults = Aggregates(query, request.Aggregates, result.Total);
            }

            var orders = request.Groups.Select(g => (g.Member, g.SortDirection))
                .Concat(request.Sorts.Select(s => (s.Member, s.SortDirection)));
            string method = "OrderBy";
            foreach ((string member, ListSortDirection direction) in orders)
            {
                MemberExpression key = Expression.Property(row, member);
                query = Apply(
                    query,
                    method + (direction == ListSortDirection.Descending ? "Descending" : ""),
                    Expression.Lambda(key, row),
                    key.Type);
                method = "ThenBy";
            }

            // This stub skips and takes without adding any order when the request has no sort or
            // group. Kendo's own method first adds a sort by the element type's first sortable
            // property when an Entity Framework query has no sort, because that provider demands
            // an OrderBy before Skip.
            if (request.PageSize > 0)
            {
                query = Apply(query, "Skip", Expression.Constant(Math.Max(request.Page - 1, 0) * request.PageSize));
                query = Apply(query, "Take", Expression.Constant(request.PageSize));
            }

            List<object> rows = query.Cast<object>().ToList();
            result.Data = request.Groups.Count == 0 ? rows : Group(rows, source.ElementType, request, 0);

            return result;
        }

        private static IQueryable Apply(IQueryable query, string method, Expression argument, params Type[] types) =>
            query.Provider.CreateQuery(Expression.Call(
                typeof(Queryable),
                method,
                [query.ElementType, .. types],
                query.Expression,
                argument is LambdaExpression ? Expression.Quote(argument) : argument));

        /// <summary>The filter as a predicate; a composite joins its parts with and/or.</summary>
        private static Expression Predicate(ParameterExpression row, IFilterDescriptor filter)
        {
            if (filter is CompositeFilterDescriptor composite)
            {
                Func<Expression, Expression, BinaryExpression> join =
                    composite.Logic == FilterLogic.Or ? Expression.OrElse : Expression.AndAlso;

                return composite.FilterDescriptors.Select(f => Predicate(row, f)).Aggregate((a, b) => join(a, b));
            }

            FilterDescriptor leaf = (FilterDescriptor)filter;
            Expression member = Expression.Property(row, leaf.Member);
            if (leaf.Operator is "isnull" or "isnotnull")
            {
                Expression isNull = Expression.Equal(Expression.Convert(member, typeof(object)), Expression.Constant(null));

                return leaf.Operator == "isnull" ? isNull : Expression.Not(isNull);
            }

            if (member.Type == typeof(string))
            {
                // String operators ignore case and take a null string as empty.
                member = Lower(Expression.Coalesce(member, Expression.Constant(string.Empty)));
                Expression text = Lower(Expression.Constant(Convert.ToString(leaf.Value, CultureInfo.InvariantCulture) ?? string.Empty));

                return leaf.Operator switch
                {
                    "isempty" => Expression.Equal(member, Expression.Constant(string.Empty)),
                    "isnotempty" => Expression.NotEqual(member, Expression.Constant(string.Empty)),
                    "contains" => Expression.Call(member, "Contains", null, text),
                    "doesnotcontain" => Expression.Not(Expression.Call(member, "Contains", null, text)),
                    "startswith" => Expression.Call(member, "StartsWith", null, text),
                    "endswith" => Expression.Call(member, "EndsWith", null, text),
                    _ => Compare(leaf, Expression.Call(typeof(string), "Compare", null, member, text), Expression.Constant(0))
                };
            }

            // The framework's conversions throw FormatException, InvalidCastException or
            // OverflowException for a value that does not fit the member's type.
            Type type = Nullable.GetUnderlyingType(member.Type) ?? member.Type;

            return Compare(leaf, member, Expression.Constant(Convert.ChangeType(leaf.Value, type, CultureInfo.InvariantCulture), member.Type));
        }

        private static Expression Lower(Expression text) => Expression.Call(text, "ToLower", null);

        private static Expression Compare(FilterDescriptor leaf, Expression left, Expression right) => leaf.Operator switch
        {
            "eq" => Expression.Equal(left, right),
            "neq" => Expression.NotEqual(left, right),
            "lt" => Expression.LessThan(left, right),
            "lte" => Expression.LessThanOrEqual(left, right),
            "gt" => Expression.GreaterThan(left, right),
            "gte" => Expression.GreaterThanOrEqual(left, right),
            _ => throw new FilterParserException($"The operator '{leaf.Operator}' does not apply to '{leaf.Member}'.")
        };

        /// <summary>The aggregates over the query's rows, of which there are <paramref name="count"/>.</summary>
        private static List<AggregateResult> Aggregates(IQueryable query, IEnumerable<AggregateDescriptor> aggregates, int count)
        {
            ParameterExpression row = Expression.Parameter(query.ElementType, "row");

            return aggregates.SelectMany(a => a.Functions.Select(function =>
            {
                MemberExpression member = Expression.Property(row, a.Member);
                Type[] types = function is "min" or "max" ? [query.ElementType, member.Type] : [query.ElementType];
                object value = function == "count" ? count
                    // Min, max and average have no value over no rows.
                    : count == 0 && function != "sum" ? null
                    : query.Provider.Execute(Expression.Call(
                        typeof(Queryable),
                        char.ToUpperInvariant(function[0]) + function[1..],
                        types,
                        query.Expression,
                        Expression.Quote(Expression.Lambda(member, row))));

                return new AggregateResult(a.Member, function, value);
            })).ToList();
        }

        /// <summary>The rows grouped by the request's group at <paramref name="level"/>, and below it by the next.</summary>
        private static List<DataGroup> Group(IEnumerable<object> rows, Type type, DataSourceRequest request, int level)
        {
            PropertyInfo property = type.GetProperty(request.Groups[level].Member);
            bool nested = level + 1 < request.Groups.Count;

            return rows.GroupBy(property.GetValue).Select(group =>
            {
                IEnumerable typed = (IEnumerable)typeof(Enumerable).GetMethod("Cast").MakeGenericMethod(type).Invoke(null, [group]);

                return new DataGroup(
                    property.Name,
                    group.Key,
                    nested ? Group(group, type, request, level + 1) : group.ToList(),
                    nested,
                    Aggregates(typed.AsQueryable(), request.Aggregates, group.Count()));
            }).ToList();
        }
    }
}
