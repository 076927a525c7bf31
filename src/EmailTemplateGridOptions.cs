#nullable enable
namespace Talrenia.EmailTemplate.Angular.Grid;

/// <summary>
/// Configures the EmailTemplate Kendo grid endpoint: whether it is mapped at all and
/// whether it allows anonymous reads.
/// </summary>
public class EmailTemplateGridOptions
{
    /// <summary>
    /// When <see langword="true"/> the grid endpoint is not registered at all &mdash; its route
    /// answers 404 &mdash; regardless of what else the endpoint options say.
    /// </summary>
    public bool Disabled { get; set; }

    /// <summary>
    /// Allows the grid endpoint without authentication. Otherwise the endpoint requires the
    /// read access of the other EmailTemplate endpoints.
    /// </summary>
    public bool AllowAnonymous { get; set; }
}
