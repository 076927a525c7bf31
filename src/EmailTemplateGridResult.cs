using System;
using System.Collections.Generic;
using Kendo.Mvc.Infrastructure;

#nullable enable
namespace Talrenia.EmailTemplate.Angular.Grid;

/// <summary>
/// The grid endpoint's envelope for an ungrouped request &mdash; the data-source response
/// Kendo produces, with the rows swapped for the
/// presentation-facing <see cref="EmailTemplateGridRow{TKey}"/>. A grouped request is
/// answered with Kendo's own group envelope instead.
/// </summary>
public class EmailTemplateGridResult<TKey>
    where TKey : struct, IEquatable<TKey>
{
    /// <summary>The rows of the requested page.</summary>
    public List<EmailTemplateGridRow<TKey>> Data { get; set; } = new();

    /// <summary>The number of rows matching the filters (not just this page).</summary>
    public int Total { get; set; }

    /// <summary>The aggregate results Kendo produced, if any.</summary>
    public List<AggregateResult>? AggregateResults { get; set; }

    /// <summary>Validation errors carried on the envelope (normally none).</summary>
    public object? Errors { get; set; }
}
