// Stand-in for Talrenia.AspNetCore.Mvc, which no registry here serves: the grid's JSON request and
// its conversion from Kendo's data-source string format, written from the grid endpoint's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Kendo.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.Infrastructure.Implementation;
using Kendo.Mvc.UI;

namespace Talrenia.AspNetCore.Mvc
{
    /// <summary>A grid's data-source request as JSON: the page and Kendo's sort, filter, group and aggregate strings.</summary>
    public class WebApiDataSourceRequest
    {
        public int Page { get; set; }

        public int PageSize { get; set; }

        /// <summary>For example <c>Title-asc~Subject-desc</c>.</summary>
        public string Sort { get; set; }

        /// <summary>For example <c>Title~contains~'welcome'~and~(Active~eq~true~or~IDEmailTemplate~gt~3)</c>.</summary>
        public string Filter { get; set; }

        /// <summary>For example <c>Title-asc</c>.</summary>
        public string Group { get; set; }

        /// <summary>For example <c>Title-count~IDEmailTemplate-max</c>.</summary>
        public string Aggregate { get; set; }
    }
}

namespace Talrenia.AspNetCore.Mvc.KendoExtensions
{
    public static class DataSourceRequestExtensions
    {
        private static readonly HashSet<string> Functions = ["count", "sum", "average", "min", "max"];

        private static readonly HashSet<string> Operators =
        [
            "eq", "neq", "lt", "lte", "gt", "gte", "contains", "doesnotcontain", "startswith", "endswith",
            "isnull", "isnotnull", "isempty", "isnotempty"
        ];

        /// <summary>
        /// Parses the request's strings. A malformed filter throws <see cref="FilterParserException"/>;
        /// a malformed sort, group or aggregate throws <see cref="FormatException"/>.
        /// </summary>
        public static DataSourceRequest ToDataSourceRequest(this WebApiDataSourceRequest request)
        {
            DataSourceRequest result = new() { Page = request.Page, PageSize = request.PageSize };
            foreach ((string member, string word) in Parts(request.Sort))
            {
                result.Sorts.Add(new SortDescriptor(member, Direction(word)));
            }

            foreach ((string member, string word) in Parts(request.Group))
            {
                result.Groups.Add(new GroupDescriptor { Member = member, SortDirection = Direction(word) });
            }

            foreach ((string member, string word) in Parts(request.Aggregate))
            {
                if (!Functions.Contains(word))
                {
                    throw new FormatException($"'{word}' is not an aggregate function.");
                }

                AggregateDescriptor aggregate = result.Aggregates.FirstOrDefault(a => a.Member == member);
                if (aggregate is null)
                {
                    result.Aggregates.Add(aggregate = new AggregateDescriptor { Member = member });
                }

                aggregate.Functions.Add(word);
            }

            if (!string.IsNullOrEmpty(request.Filter))
            {
                result.Filters.Add(new FilterParser(request.Filter).Parse());
            }

            return result;
        }

        /// <summary>Applies the request to the query once the token allows it.</summary>
        public static Task<DataSourceResult> ToDataSourceResultAsyncCancellable<T>(
            this IQueryable<T> query,
            DataSourceRequest request,
            CancellationToken cancellationToken) =>
            Task.Run(() => query.ToDataSourceResult(request), cancellationToken);

        /// <summary>The <c>member-word</c> parts of a <c>~</c>-separated string.</summary>
        private static IEnumerable<(string Member, string Word)> Parts(string text) =>
            (text ?? string.Empty).Split('~', StringSplitOptions.RemoveEmptyEntries).Select(part =>
            {
                int dash = part.LastIndexOf('-');

                return dash > 0
                    ? (part[..dash], part[(dash + 1)..])
                    : throw new FormatException($"'{part}' is not of the form member-word.");
            });

        private static ListSortDirection Direction(string word) => word switch
        {
            "asc" => ListSortDirection.Ascending,
            "desc" => ListSortDirection.Descending,
            _ => throw new FormatException($"'{word}' is not a sort direction.")
        };

        /// <summary>
        /// Parses <c>member~operator~value</c> terms joined by <c>and</c> (binding tighter) and
        /// <c>or</c>, in parentheses where needed.
        /// </summary>
        private sealed class FilterParser
        {
            // A quoted string keeps its opening quote, which tells it from a bare word.
            private readonly List<string> tokens = new();
            private int next;

            public FilterParser(string text)
            {
                for (int i = 0; i < text.Length;)
                {
                    if (text[i] == '~')
                    {
                        i++;
                    }
                    else if (text[i] is '(' or ')')
                    {
                        tokens.Add(text[i++].ToString());
                    }
                    else if (text[i] == '\'')
                    {
                        StringBuilder quoted = new("'");
                        for (i++; i < text.Length && (text[i] != '\'' || text.AsSpan(i).StartsWith("''")); i++)
                        {
                            quoted.Append(text[i] == '\'' ? text[i++] : text[i]);
                        }

                        if (i++ == text.Length)
                        {
                            throw new FilterParserException("A quoted value is not closed.");
                        }

                        tokens.Add(quoted.ToString());
                    }
                    else
                    {
                        int end = text.IndexOfAny(['~', '(', ')'], i);
                        end = end < 0 ? text.Length : end;
                        tokens.Add(text[i..end]);
                        i = end;
                    }
                }
            }

            public IFilterDescriptor Parse()
            {
                IFilterDescriptor filter = Or();

                return next == tokens.Count ? filter : throw new FilterParserException($"Unexpected '{tokens[next]}'.");
            }

            private IFilterDescriptor Or() => Join(And, "or", FilterLogic.Or);

            private IFilterDescriptor And() => Join(Term, "and", FilterLogic.And);

            private IFilterDescriptor Join(Func<IFilterDescriptor> operand, string keyword, FilterLogic logic)
            {
                IFilterDescriptor first = operand();
                if (Peek() != keyword)
                {
                    return first;
                }

                CompositeFilterDescriptor composite = new() { Logic = logic, FilterDescriptors = { first } };
                while (Peek() == keyword)
                {
                    next++;
                    composite.FilterDescriptors.Add(operand());
                }

                return composite;
            }

            private IFilterDescriptor Term()
            {
                if (Peek() == "(")
                {
                    next++;
                    IFilterDescriptor inner = Or();

                    return Take() == ")" ? inner : throw new FilterParserException("A parenthesis is not closed.");
                }

                string member = Take();
                string op = Take();

                return Operators.Contains(op)
                    ? new FilterDescriptor { Member = member, Operator = op, Value = Value(Take()) }
                    : throw new FilterParserException($"'{op}' is not a filter operator.");
            }

            private static object Value(string token) => token switch
            {
                _ when token.StartsWith('\'') => token[1..],
                "true" => true,
                "false" => false,
                "null" => null,
                _ when decimal.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number) => number,
                _ => throw new FilterParserException($"'{token}' is not a filter value.")
            };

            private string Peek() => next < tokens.Count ? tokens[next] : null;

            private string Take() => next < tokens.Count ? tokens[next++] : throw new FilterParserException("The filter ends early.");
        }
    }
}
