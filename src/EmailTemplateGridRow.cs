using System;
using System.Collections.Generic;

#nullable enable
namespace Talrenia.EmailTemplate.Angular.Grid;

/// <summary>
/// The presentation-facing row of the grid endpoint. It states what the endpoint exposes explicitly:
/// <list type="bullet">
/// <item>
/// <c>IDEmailTemplate</c> &mdash; the key the grid <em>cannot</em> be without, kept as a
/// typed property.
/// </item>
/// <item>Title, Subject, Description, EmailTemplateType and Active &mdash; the entity's loaded
/// properties, so no more than the loaded entity can leak.
/// </item>
/// <item>
/// <c>AssignedUsers</c> &mdash; the user ids the row is assigned to, filled by an
/// <see cref="IEmailTemplateGridRowEnricher{TKey}"/>.
/// </item>
/// </list>
/// </summary>
public class EmailTemplateGridRow<TKey>
    where TKey : struct, IEquatable<TKey>
{
    /// <summary>The row's key.</summary>
    public TKey IDEmailTemplate { get; set; }

    /// <summary>Loaded from the dataset's string property.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Loaded from the dataset's string property.</summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>Loaded from the dataset's string property.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Type of email template
    /// </summary>
    public string EmailTemplateType {  get; set; }

    /// <summary>
    /// Active
    /// </summary>
    public bool Active {  get; set; }

    /// <summary>
    /// The user ids the row is assigned to, filled by an
    /// <see cref="IEmailTemplateGridRowEnricher{TKey}"/>. Empty unless an enricher fills it.
    /// </summary>
    public List<string> AssignedUsers { get; set; } = new();
}
