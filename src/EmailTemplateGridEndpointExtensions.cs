/*
 * Serves a POST endpoint that turns a grid's data-source request into a page of email template
 * rows. The request is parsed, its field names are checked and normalised by
 * EmailTemplateGridQuery.Prepare, and then it is applied to the projected template query. A plain
 * request is answered in one database round trip. A grouped or aggregated request loads every
 * filtered row and lets Kendo finish the work in memory. Parse errors and type mismatches become
 * 400 responses, and only ungrouped pages go through the row enricher before being serialised with
 * the API's JSON options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Kendo.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.Infrastructure;
using Kendo.Mvc.Infrastructure.Implementation;
using Kendo.Mvc.UI;
using Talrenia.AspNetCore.Mvc;
using Talrenia.AspNetCore.Mvc.KendoExtensions;
using Talrenia.EmailTemplate.Angular.API;
using Talrenia.EmailTemplate.Angular.Extensions;
using Talrenia.EmailTemplate.Angular.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

#nullable enable
namespace Talrenia.EmailTemplate.Angular.Grid;

/// <summary>
/// Registers the EmailTemplate Kendo grid endpoint. <c>POST {RoutePrefix}/Grid</c>
/// (<see cref="WebApiDataSourceRequest"/> body) returns a <see cref="EmailTemplateGridResult{TKey}"/>
/// &mdash; rows, total and aggregates in a Kendo-compatible shape; a grouped request gets
/// Kendo's group envelope instead. The rows pass through an
/// <see cref="IEmailTemplateGridRowEnricher{TKey}"/>; the default
/// <see cref="NullEmailTemplateGridRowEnricher{TKey}"/> enriches nothing, and an application
/// overrides that row-enricher to add presentation-only display fields.
///
/// <para><see cref="EmailTemplateGridOptions.Disabled"/> removes the endpoint
/// outright; <see cref="EmailTemplateGridOptions.AllowAnonymous"/> opts the dataset's
/// reads open. Otherwise the endpoint requires EmailTemplate read access.</para>
/// </summary>
public static class EmailTemplateGridEndpointExtensions
{
    /// <summary>Stable endpoint name.</summary>
    public const string EndpointName = "EmailTemplate_Grid";

    /// <summary>The route, relative to the API's route prefix, registered for this grid.</summary>
    public const string RouteTemplate = "Grid";

    /// <summary>
    /// Registers the endpoint's options and, unless one is already registered, the do-nothing
    /// row enricher. The options are optional &mdash; the mapping falls back to defaults without them.
    /// </summary>
    public static IServiceCollection AddEmailTemplateGrid<TKey>(
        this IServiceCollection services,
        Action<EmailTemplateGridOptions>? configure = null)
        where TKey : struct, IEquatable<TKey>
    {
        ArgumentNullException.ThrowIfNull(services);

        // The options are built and configured once here and shared as a singleton, so
        // MapEmailTemplateGrid reads the same instance at startup.
        EmailTemplateGridOptions options = new();
        configure?.Invoke(options);
        services.AddSingleton(options);
        // TryAddScoped leaves alone any enricher already registered. A host that registers its own
        // enricher afterwards still wins, because the last registration is the one resolved.
        services.TryAddScoped<IEmailTemplateGridRowEnricher<TKey>, NullEmailTemplateGridRowEnricher<TKey>>();

        return services;
    }

    /// <summary>
    /// Maps the endpoint, or returns <see langword="null"/> when the grid options disable it.
    /// </summary>
    public static RouteHandlerBuilder? MapEmailTemplateGrid<TKey>(this IEndpointRouteBuilder endpoints)
     where TKey : struct, IEquatable<TKey>
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        // Both option sets fall back to fresh defaults, so mapping works even when
        // AddEmailTemplateGrid was never called.
        var apiOptions = endpoints.ServiceProvider.GetService<EmailTemplateApiOptions>()
            ?? new EmailTemplateApiOptions();

        EmailTemplateGridOptions options = endpoints.ServiceProvider.GetService<EmailTemplateGridOptions>()
            ?? new EmailTemplateGridOptions();

        // Returning before MapPost means no route exists at all, and callers must handle the null
        // builder.
        if (options.Disabled)
        {
            return null;
        }

        // The logger is created once at mapping time and captured by the handler, with the
        // namespace as its category.
        ILogger logger = endpoints.ServiceProvider.GetRequiredService<ILoggerFactory>()
            .CreateLogger(typeof(EmailTemplateGridEndpointExtensions).Namespace!);

        // Slashes are trimmed off the prefix before "/Grid" is appended. For example,
        // "/api/templates/" becomes "api/templates/Grid", and an empty prefix gives "/Grid".
        RouteHandlerBuilder endpoint = endpoints
.MapPost(
                apiOptions.RoutePrefix.Trim('/') + "/" + RouteTemplate,
                async (
                    [FromServices]
                    IEmailTemplateLogic<TKey> logic,
                    [FromServices]
                    IEmailTemplateGridRowEnricher<TKey> enricher,
                    [FromBody]
                    WebApiDataSourceRequest? request,
                    HttpContext httpContext,
                    CancellationToken cancellationToken) =>
                {
                    DataSourceRequest dataSourceRequest;
                    try
                    {
                        // A missing body is treated as an empty request. Converting it parses the
                        // sort, filter, group and aggregate strings, which is where malformed
                        // input throws.
                        dataSourceRequest = (request ?? new WebApiDataSourceRequest()).ToDataSourceRequest();
                    }
                    catch (Exception ex) when (IsBadInput(ex))
                    {
                        // Bad input is logged at information level and answered with a fixed
                        // message, so no exception text reaches the caller.
                        logger.LogInformation(ex, "Email Template Grid could not parse the data source request");

                        return BadRequest(
                            "The sort, filter, group or aggregate in the request could not be parsed.");
                    }

                    // Prepare mutates the request in place: member names become canonical and
                    // default sorts are appended. It must run before the query is built. When it
                    // reports unknown names the request is left without the default sorts.
                    var unknown = EmailTemplateGridQuery.Prepare(dataSourceRequest);
                    if (unknown.Count > 0)
                    {
                        // Distinct lists a name only once even if the request uses it in several
                        // places. For example, sorting and filtering on "foo" reports just "foo".
                        return BadRequest(
                            "The request names fields the grid cannot filter, sort, group or aggregate: "
                                + string.Join(", ", unknown.Distinct()) + ".");
                    }

                    DataSourceResult result;
                    try
                    {
                        // Building the query sits inside the try, but only bad-input exceptions
                        // are caught. A repository or database failure therefore propagates as a
                        // server error.
                        IQueryable<EmailTemplateGridRow<TKey>> query = EmailTemplateGridQuery.Rows(logic.GetEmailTemplates());
                        if (dataSourceRequest.Groups.Count == 0 && dataSourceRequest.Aggregates.Count == 0)
                        {
                            // Ungrouped: rows and total in one round trip.
                            result = await query.ToDataSourceResultAsyncCancellable(dataSourceRequest, cancellationToken);
                        }
                        else
                        {
                            // Grouped or aggregated: load the filtered rows, then let Kendo group and aggregate them in memory.
                            DataSourceResult totalsResult = await query.ToDataSourceResultAsyncCancellable(
                                new DataSourceRequest
                                {
                                    Filters = dataSourceRequest.Filters,
                                    Sorts = new List<SortDescriptor>(),
                                    Groups = new List<GroupDescriptor>(),
                                    Aggregates = new List<AggregateDescriptor>()
                                },
                                cancellationToken);
                            // The first pass carries only the filters, so it returns every
                            // matching row. Materialising them with ToList and wrapping the list
                            // with AsQueryable lets the synchronous ToDataSourceResult apply the
                            // original sorts, groups, aggregates and paging in memory.
                            result = QueryableExtensions.ToDataSourceResult(
                                totalsResult.Data.Cast<EmailTemplateGridRow<TKey>>().ToList().AsQueryable(),
                                dataSourceRequest);
                        }
                    }
                    catch (Exception ex) when (IsBadInput(ex))
                    {
                        // Reached when a filter value cannot be converted to its field's type
                        // while Kendo builds or runs the expression.
                        logger.LogInformation(ex, "Email Template Grid could not apply the data source request");

                        return BadRequest(
                            "A filter value in the request does not match its field's type.");
                    }

                    // Grouped results stay in the same Kendo-compatible envelope as the rest of the API:
                    // the rows' own groups give each group its `field`/`value`, while the configured
                    // JSON naming policy still applies to the envelope below.
                    if (dataSourceRequest.Groups.Count > 0)
                    {
                        // Grouped data holds Kendo group objects rather than rows, so this branch
                        // returns before the enricher runs. The anonymous envelope keeps the same
                        // property names as EmailTemplateGridResult.
                        return Results.Json(
                            new
                            {
                                Data = result.Data,
                                Total = result.Total,
                                result.AggregateResults,
                                Errors = result.Errors
                            },
                            apiOptions.JsonSerializerOptions);
                    }

                    // The cast holds because no groups were requested, so Data contains only
                    // projected rows. This includes the aggregate-only path, whose data comes from
                    // the in-memory list.
                    List<EmailTemplateGridRow<TKey>> rows = result.Data
                        .Cast<EmailTemplateGridRow<TKey>>()
                        .ToList();

                    // The enricher changes the page's rows in place before they are serialised,
                    // and it sees only this page, not every filtered row.
                    await enricher.EnrichAsync(rows, httpContext, cancellationToken);

                    // A null AggregateResults stays null rather than becoming an empty list.
                    EmailTemplateGridResult<TKey> grid = new()
                    {
                        Data = rows,
                        Total = result.Total,
                        AggregateResults = result.AggregateResults?.ToList(),
                        Errors = result.Errors
                    };

                    // Serialising with the API's JSON options keeps property naming consistent
                    // with the grouped branch and the other endpoints.
                    return Results.Json(grid, apiOptions.JsonSerializerOptions);
                })
.WithName(EndpointName)
            .WithTags("Email Templates")
            .Produces<EmailTemplateGridResult<TKey>>()
            .ProducesProblem(StatusCodes.Status400BadRequest);

        // The access requirement is attached after mapping. AllowAnonymous passed as true leaves
        // the reads open, and otherwise the same read policy as the other endpoints applies.
        endpoint.RequireEmailTemplateReadAccess(apiOptions, options.AllowAnonymous);

// The route registry is optional: when it is not registered, GetService returns null and
// registration is skipped.
endpoints.ServiceProvider
.GetService<EmailTemplateRouteRegistry>()
?.Register(apiOptions, HttpMethods.Post, RouteTemplate, EndpointName);

// The builder is returned so the host can add further conventions.
return endpoint;
    }

    /// <summary>
    /// Decides whether an exception is the caller's to fix: a malformed sort, filter, group or
    /// aggregate in the request (Kendo parser errors) or a filter value whose type does not match
    /// its field (the surfaced <see cref="InvalidCastException"/> from the expression Kendo
    /// builds). Anything else &mdash; a faulting repository or database &mdash; stays a 500.
    /// </summary>
    private static bool IsBadInput(Exception ex) =>
        ex is FilterParserException
            or FormatException
            or InvalidCastException
            or OverflowException;

    /// <summary>A 400 problem response whose detail is safe to expose.</summary>
    private static IResult BadRequest(string detail) =>
        Results.Problem(detail, statusCode: StatusCodes.Status400BadRequest, title: "Invalid grid request");
}
