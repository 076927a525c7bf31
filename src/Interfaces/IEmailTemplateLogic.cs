using System;
using System.Linq;
using Talrenia.Common.Models;

#nullable enable
namespace Talrenia.EmailTemplate.Angular.Interfaces;

/// <summary>
/// The dataset's logic, which the host supplies: the email templates as a query that the grid
/// narrows, sorts and pages.
/// </summary>
public interface IEmailTemplateLogic<TKey>
    where TKey : struct, IEquatable<TKey>
{
    /// <summary>The email templates, as a query the provider can translate.</summary>
    IQueryable<IEmailTemplate<TKey>> GetEmailTemplates();
}
