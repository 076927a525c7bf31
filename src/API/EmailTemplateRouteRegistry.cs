using System.Collections.Generic;

#nullable enable
namespace Talrenia.EmailTemplate.Angular.API;

/// <summary>
/// Records the routes the EmailTemplate endpoints map, so that a host can list them. Optional:
/// endpoints register only when the host registered the registry.
/// </summary>
public class EmailTemplateRouteRegistry
{
    /// <summary>One mapped route: its HTTP method, its path and its endpoint name.</summary>
    public record Route(string Method, string Path, string Name);

    /// <summary>The routes registered so far.</summary>
    public List<Route> Routes { get; } = new();

    /// <summary>
    /// Records a route whose template is relative to <see cref="EmailTemplateApiOptions.RoutePrefix"/>.
    /// </summary>
    public void Register(EmailTemplateApiOptions options, string method, string template, string name) =>
        Routes.Add(new Route(method, options.RoutePrefix.Trim('/') + "/" + template, name));
}
