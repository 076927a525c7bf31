/*
 * The example host: the templates come from the configuration's Templates section, and the grid is
 * registered with the options of the Grid section and mapped at api/EmailTemplate/Grid.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Common.Models;
using Talrenia.EmailTemplate.Angular.API;
using Talrenia.EmailTemplate.Angular.Grid;
using Talrenia.EmailTemplate.Angular.Interfaces;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
List<Template> templates = builder.Configuration.GetSection("Templates").Get<List<Template>>() ?? new();

builder.Services.AddSingleton<IEmailTemplateLogic<int>>(new TemplateLogic(templates));
builder.Services.AddSingleton<EmailTemplateApiOptions>();
builder.Services.AddSingleton<EmailTemplateRouteRegistry>();
builder.Services.AddEmailTemplateGrid<int>(options => builder.Configuration.GetSection("Grid").Bind(options));
// Without Grid:AllowAnonymous a read needs a bearer token, so an anonymous one gets 401.
builder.Services.AddAuthentication().AddBearerToken();
builder.Services.AddAuthorization();

WebApplication app = builder.Build();
app.MapEmailTemplateGrid<int>();
app.Run();

/// <summary>An email template as the configuration gives it.</summary>
public class Template : IEmailTemplate<int>
{
    public int IDEmailTemplate { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Subject { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string EmailTemplateType { get; set; } = string.Empty;

    public bool Active { get; set; }
}

/// <summary>The host's logic: the configured templates as a query.</summary>
public class TemplateLogic(List<Template> templates) : IEmailTemplateLogic<int>
{
    public IQueryable<IEmailTemplate<int>> GetEmailTemplates() => templates.AsQueryable<IEmailTemplate<int>>();
}
