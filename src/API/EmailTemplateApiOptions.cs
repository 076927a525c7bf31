using System.Text.Json;

#nullable enable
namespace Talrenia.EmailTemplate.Angular.API;

/// <summary>
/// The options the EmailTemplate endpoints share: where they are routed, how their answers are
/// serialised and which policy their reads require.
/// </summary>
public class EmailTemplateApiOptions
{
    /// <summary>The route prefix of the EmailTemplate endpoints.</summary>
    public string RoutePrefix { get; set; } = "api/EmailTemplate";

    /// <summary>The JSON options of the answers: web defaults, so property names are camelCase.</summary>
    public JsonSerializerOptions JsonSerializerOptions { get; set; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The authorization policy that reads require; <see langword="null"/> means the default
    /// policy, an authenticated user.
    /// </summary>
    public string? ReadPolicy { get; set; }
}
