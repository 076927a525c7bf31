using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

#nullable enable
namespace Talrenia.EmailTemplate.Angular.Grid;

/// <summary>
/// The do-nothing <see cref="IEmailTemplateGridRowEnricher{TKey}"/> — the
/// default: with the null enricher <c>AssignedUsers</c> stays empty and the grid exposes no
/// more than the loaded entity.
/// </summary>
public sealed class NullEmailTemplateGridRowEnricher<TKey> : IEmailTemplateGridRowEnricher<TKey>
    where TKey : struct, IEquatable<TKey>
{
    /// <inheritdoc />
    public Task EnrichAsync(
        IReadOnlyList<EmailTemplateGridRow<TKey>> rows,
        HttpContext httpContext,
        CancellationToken cancellationToken) =>
        Task.CompletedTask;
}
