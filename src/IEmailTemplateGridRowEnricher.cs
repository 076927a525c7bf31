using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

#nullable enable
namespace Talrenia.EmailTemplate.Angular.Grid;

/// <summary>
/// Decorates the grid endpoint's projected row with presentation-only display fields &mdash;
/// the extension point that keeps the row's extras a presentation concern rather than
/// a fixed part of the contract.
///
/// <para>The host supplies the implementation; the endpoint's default enricher is
/// <see cref="NullEmailTemplateGridRowEnricher{TKey}"/> (nothing filled).
/// Registered as a scoped service, so an enricher may inject scoped services.</para>
/// </summary>
public interface IEmailTemplateGridRowEnricher<TKey>
    where TKey : struct, IEquatable<TKey>
{
    /// <summary>Fills the eager display fields of the page's rows.</summary>
    Task EnrichAsync(
        IReadOnlyList<EmailTemplateGridRow<TKey>> rows,
        HttpContext httpContext,
        CancellationToken cancellationToken);
}
