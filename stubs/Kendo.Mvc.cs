// Stand-in for Kendo.Mvc, the server side of Kendo's data source, which no registry here serves:
// the request descriptors and the result types that the grid endpoint uses, written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Kendo.Mvc
{
    public enum ListSortDirection
    {
        Ascending,
        Descending
    }

    public class SortDescriptor
    {
        public SortDescriptor(string member, ListSortDirection sortDirection)
        {
            Member = member;
            SortDirection = sortDirection;
        }

        public string Member { get; set; }

        public ListSortDirection SortDirection { get; set; }
    }

    public class GroupDescriptor
    {
        public string Member { get; set; }

        public ListSortDirection SortDirection { get; set; }
    }

    public class AggregateDescriptor
    {
        public string Member { get; set; }

        /// <summary>The functions asked for the member: count, sum, average, min or max.</summary>
        public List<string> Functions { get; } = new();
    }

    public interface IFilterDescriptor
    {
    }

    public class FilterDescriptor : IFilterDescriptor
    {
        public string Member { get; set; }

        /// <summary>eq, neq, lt, lte, gt, gte, contains, doesnotcontain, startswith, endswith,
        /// isnull, isnotnull, isempty or isnotempty.</summary>
        public string Operator { get; set; }

        public object Value { get; set; }
    }

    public enum FilterLogic
    {
        And,
        Or
    }

    public class CompositeFilterDescriptor : IFilterDescriptor
    {
        public FilterLogic Logic { get; set; }

        public List<IFilterDescriptor> FilterDescriptors { get; } = new();
    }
}

namespace Kendo.Mvc.UI
{
    public class DataSourceRequest
    {
        /// <summary>The page, counted from 1.</summary>
        public int Page { get; set; }

        /// <summary>The rows of a page; 0 means all rows.</summary>
        public int PageSize { get; set; }

        public IList<SortDescriptor> Sorts { get; set; } = new List<SortDescriptor>();

        public IList<IFilterDescriptor> Filters { get; set; } = new List<IFilterDescriptor>();

        public IList<GroupDescriptor> Groups { get; set; } = new List<GroupDescriptor>();

        public IList<AggregateDescriptor> Aggregates { get; set; } = new List<AggregateDescriptor>();
    }

    public class DataSourceResult
    {
        /// <summary>The page's rows, or its groups when the request is grouped.</summary>
        public IEnumerable Data { get; set; }

        /// <summary>The number of rows that pass the filters.</summary>
        public int Total { get; set; }

        public IEnumerable<Infrastructure.AggregateResult> AggregateResults { get; set; }

        public object Errors { get; set; }
    }
}

namespace Kendo.Mvc.Infrastructure
{
    public record AggregateResult(string Member, string Function, object Value);

    /// <summary>One group of grouped data: its items are rows, or the next level's groups.</summary>
    public record DataGroup(string Field, object Value, IEnumerable Items, bool HasSubgroups, List<AggregateResult> Aggregates);
}

namespace Kendo.Mvc.Infrastructure.Implementation
{
    public class FilterParserException : Exception
    {
        public FilterParserException(string message)
            : base(message)
        {
        }
    }
}
