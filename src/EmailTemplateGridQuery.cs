/*
 * Projects the template query to grid rows and validates the member names a grid request uses
 * before that request touches the query. Rows builds a Select that the provider can translate.
 * Prepare maps every sort, group, aggregate and filter member, nested filters included, to its
 * canonical row property and collects any it cannot map. Only when every name is known does it add
 * the default Title sort and the final key sort. The endpoint calls Prepare first and builds Rows
 * second, so Kendo's expressions only ever name properties that exist on the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Kendo.Mvc;
using Kendo.Mvc.UI;
using Talrenia.Common.Models;

#nullable enable
namespace Talrenia.EmailTemplate.Angular.Grid;

/// <summary>
/// Prepares a grid's sort, filter, group and aggregate requests for the dataset's
/// queryable: projects the logic-returned query to the grid row and checks and
/// canonicalises the members the request names.
/// </summary>
public static class EmailTemplateGridQuery
{
    /// <summary>
    /// The grid projection: the dataset's logic
    /// query narrowed to the loaded
    /// properties &mdash; a translatable <c>Select</c>, so the provider selects only these
    /// columns.
    /// </summary>
    public static IQueryable<EmailTemplateGridRow<TKey>> Rows<TKey>(IQueryable<IEmailTemplate<TKey>> templates)
        where TKey : struct, IEquatable<TKey> =>
        templates.Select(t => new EmailTemplateGridRow<TKey>
        {
            // Only these six properties are selected, so AssignedUsers keeps its empty default
            // until an enricher fills it.
            IDEmailTemplate = t.IDEmailTemplate,
            Title = t.Title,
            Subject = t.Subject,
            Description = t.Description,
            EmailTemplateType = t.EmailTemplateType,
            Active = t.Active
        });

    /// <summary>
    /// The dataset's sortable/filterable/groupable members, keyed case-insensitively to their
    /// canonical names on <see cref="EmailTemplateGridRow{TKey}"/>.
    /// </summary>
    private static readonly Dictionary<string, string> QueryableMembers = new[]
    {
        "IDEmailTemplate",
        "Title",
        "Subject",
        "Description",
        "EmailTemplateType",
        "Active"
    }.ToDictionary(m => m, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves the request members against <see cref="QueryableMembers"/> and canonicalises
    /// the names, returning the members the grid cannot act on (empty when the request is good).
    /// </summary>
    /// <remarks>
    /// Sort, group, aggregate and filter members (nested filters included) are all checked.
    /// A good request without sorts is ordered by <c>Title</c>, and every good request's order
    /// ends on the key.
    /// </remarks>
    public static List<string> Prepare(DataSourceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Replacing null lists lets the loops below, and the endpoint's later Count checks, run
        // without null checks.
        request.Sorts ??= new List<SortDescriptor>();
        request.Filters ??= new List<IFilterDescriptor>();
        request.Groups ??= new List<GroupDescriptor>();
        request.Aggregates ??= new List<AggregateDescriptor>();

        List<string> unknown = new();

        // Maps one member to the queryable's, or reports it unknown.
        string Canonical(string member)
        {
            // Lookup ignores case, so "title" is rewritten to "Title". A null member is recorded
            // as an empty string in the unknown list.
            if (member is not null && QueryableMembers.TryGetValue(member, out string? canonical))
            {
                return canonical;
            }

            unknown.Add(member ?? string.Empty);

            return member ?? string.Empty;
        }

        foreach (SortDescriptor sort in request.Sorts)
        {
            sort.Member = Canonical(sort.Member);
        }

        foreach (GroupDescriptor group in request.Groups)
        {
            group.Member = Canonical(group.Member);
        }

        foreach (AggregateDescriptor aggregate in request.Aggregates)
        {
            aggregate.Member = Canonical(aggregate.Member);
        }

        // Filters can nest, so each one is walked recursively and its leaf members are rewritten
        // in place.
        foreach (IFilterDescriptor filter in request.Filters)
        {
            VisitFilter(filter, Canonical);
        }

        // An invalid request returns before any default sort is added, and the caller rejects it.
        if (unknown.Count > 0)
        {
            return unknown;
        }

        // Only requests with no sort at all get the Title default. A client's own sort is kept as
        // given.
        if (request.Sorts.Count == 0)
        {
            // An unordered grid has no page one; the dataset's default order makes the first
            // grid request a real bounded page, and clients that
            // sort keep their order untouched.
            request.Sorts.Add(new SortDescriptor("Title", ListSortDirection.Ascending));
        }

        // Default orders end on the key, so a clicked column with duplicate or shared values keeps
        // a stable row order from one page request to the next (databases make no promises).
        if (!request.Sorts.Any(s => s.Member == "IDEmailTemplate"))
        {
            request.Sorts.Add(new SortDescriptor("IDEmailTemplate", ListSortDirection.Ascending));
        }

        return unknown;
    } 

    /// <summary>
    /// Composite filters are walked recursively and plain filter descriptors are rewritten. Any
    /// other descriptor type is passed over without being checked.
    /// </summary>
    private static void VisitFilter(IFilterDescriptor filter, Func<string, string> canonical)
    {
        switch (filter)
        {
            case CompositeFilterDescriptor composite:
                foreach (IFilterDescriptor child in composite.FilterDescriptors)
                {
                    VisitFilter(child, canonical);
                }
                break;

            case FilterDescriptor descriptor:
                descriptor.Member = canonical(descriptor.Member);
                break;
        }
        
    }
}
