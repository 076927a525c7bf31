using Microsoft.AspNetCore.Builder;
using Talrenia.EmailTemplate.Angular.API;

#nullable enable
namespace Talrenia.EmailTemplate.Angular.Extensions;

/// <summary>
/// Access conventions the EmailTemplate endpoints share.
/// </summary>
public static class EmailTemplateEndpointExtensions
{
    /// <summary>
    /// Opens the endpoint's reads when <paramref name="allowAnonymous"/> is set; otherwise requires
    /// <see cref="EmailTemplateApiOptions.ReadPolicy"/>, or the default policy when that is null.
    /// </summary>
    public static RouteHandlerBuilder RequireEmailTemplateReadAccess(
        this RouteHandlerBuilder builder,
        EmailTemplateApiOptions options,
        bool allowAnonymous)
    {
        if (allowAnonymous)
        {
            return builder.AllowAnonymous();
        }

        return options.ReadPolicy is null
            ? builder.RequireAuthorization()
            : builder.RequireAuthorization(options.ReadPolicy);
    }
}
