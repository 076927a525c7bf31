/*
 * Runs the EmailTemplate grid endpoint on an in-memory test server and checks what a POST to it
 * returns: filtering, sorting, paging, grouping, aggregates, row enrichment, 400 problems for bad
 * input, authorization and routing. Start builds a fresh app for each case over five fixed
 * templates. Reads are anonymous unless a case passes its own grid action, and a case's own
 * services are added after the defaults. Post sends the JSON and parses any body. Token mints a
 * bearer token that the app's own bearer scheme accepts. The last case calls
 * EmailTemplateGridQuery.Prepare directly on a DataSourceRequest, with no server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Kendo.Mvc;
using Kendo.Mvc.UI;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Talrenia.Common.Models;
using Talrenia.EmailTemplate.Angular.API;
using Talrenia.EmailTemplate.Angular.Grid;
using Talrenia.EmailTemplate.Angular.Interfaces;
using Xunit;

#nullable enable
namespace Talrenia.EmailTemplate.Angular.Tests;

public class EmailTemplateGridTests
{
    /// <summary>
    /// The default route: the api/EmailTemplate prefix followed by Grid.
    /// </summary>
    private const string Grid = "/api/EmailTemplate/Grid";

    // Template 3 comes before template 1, which shares its title, so only the key sort orders them.
    private static readonly Template[] Templates =
    [
        new(3, "Welcome", "Account", false),
        new(1, "Welcome", "Account", true),
        new(2, "Invoice", "Billing", true),
        new(4, "Reminder", "Billing", true),
        new(5, "Alert", "Account", true)
    ];

    [Fact]
    public async Task Page_IsFilteredSortedAndPaged_AndDefaultsToTitleThenKey()
    {
        await using WebApplication app = (await Start()).App;

        (HttpStatusCode status, JsonElement body) = await Post(app, Grid,
            """{"filter":"active~eq~true~and~(TITLE~contains~'E'~or~idemailtemplate~gt~4)","sort":"title-desc","page":2,"pageSize":2}""");
        // The filter keeps all four active rows, because each of their titles has an e in some
        // case, so total is 4. title-desc orders them Welcome(1), Reminder(4), Invoice(2),
        // Alert(5), and page 2 of size 2 is keys 2 and 5. The lower- and upper-case member names
        // are expected to resolve to the real properties.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal([2, 5], Ids(body.GetProperty("data")));
        Assert.Equal(4, body.GetProperty("total").GetInt32());

        // A POST with no body is an empty request: every row, by Title and then by key.
        (status, body) = await Post(app, Grid, null);
        Assert.Equal(HttpStatusCode.OK, status);
        // By title this is Alert(5), Invoice(2), Reminder(4), then the two Welcome rows by key, 1
        // before 3.
        Assert.Equal([5, 2, 4, 1, 3], Ids(body.GetProperty("data")));
    }

    [Fact]
    public async Task GroupedRequest_GetsGroupEnvelope_WithoutEnricher()
    {
        // The enricher is registered so the case can show that grouped rows are expected to come
        // back without assigned users.
        await using WebApplication app = (await Start(services => services.AddScoped<IEmailTemplateGridRowEnricher<int>, Enricher>())).App;

        (HttpStatusCode status, JsonElement body) = await Post(app, Grid, """{"group":"emailtemplatetype-desc","filter":"Active~eq~true"}""");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(4, body.GetProperty("total").GetInt32());
        JsonElement[] groups = body.GetProperty("data").EnumerateArray().ToArray();
        // The four active rows split into Billing (2, 4) and Account (1, 5). The descending group
        // sort puts Billing first, and the field comes back in its property's casing.
        Assert.Equal(["Billing", "Account"], groups.Select(g => g.GetProperty("value").GetString()));
        Assert.All(groups, g => Assert.Equal("EmailTemplateType", g.GetProperty("field").GetString()));
        Assert.Equal([2, 4], Ids(groups[0].GetProperty("items")));
        Assert.All(groups.SelectMany(g => g.GetProperty("items").EnumerateArray()),
            row => Assert.Empty(row.GetProperty("assignedUsers").EnumerateArray()));
    }

    [Fact]
    public async Task Aggregates_CoverAllFilteredRows_BesideThePage()
    {
        await using WebApplication app = (await Start()).App;

        (_, JsonElement body) = await Post(app, Grid,
            """{"filter":"Title~neq~'alert'","aggregate":"IDEmailTemplate-max~title-count","sort":"IDEmailTemplate-asc","pageSize":1}""");

        // neq 'alert' drops only key 5, whatever its case, and keeps the inactive key 3, so four
        // rows pass. The page of one is key 1, while max and count run over all four rows. They
        // come back in the order the aggregate string names them, with title written as Title.
        Assert.Equal([1], Ids(body.GetProperty("data")));
        Assert.Equal(4, body.GetProperty("total").GetInt32());
        Assert.Equal(
            ["IDEmailTemplate max 4", "Title count 4"],
            body.GetProperty("aggregateResults").EnumerateArray().Select(a =>
                $"{a.GetProperty("member")} {a.GetProperty("function")} {a.GetProperty("value")}"));
    }

    [Fact]
    public async Task BadInput_Is400Problem_AndFailingLogicIsNot()
    {
        await using WebApplication app = (await Start()).App;

        // Each request fails a different check. The first uses an unknown operator. The second
        // uses names that match no property, and foo is expected to be listed once although it is
        // used twice. The third gives a text value for an integer key.
        foreach ((string request, string detail) in new[]
        {
            ("""{"filter":"Title~resembles~'a'"}""", "could not be parsed"),
            ("""{"sort":"foo-asc","filter":"foo~eq~1~or~Bar~eq~2"}""", "aggregate: foo, Bar."),
            ("""{"filter":"IDEmailTemplate~eq~'three'"}""", "does not match its field's type")
        })
        {
            (HttpStatusCode status, JsonElement body) = await Post(app, Grid, request);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains(detail, body.GetProperty("detail").GetString());
        }

        // This logic is registered after Start's, so it is the one resolved. The test expects its
        // exception to reach the caller rather than become a 400 problem.
        await using WebApplication failing = (await Start(services => services.AddSingleton<IEmailTemplateLogic<int>>(
            new Logic(() => throw new InvalidOperationException("database down"))))).App;
        await Assert.ThrowsAsync<InvalidOperationException>(() => Post(failing, Grid, "{}"));
    }

    [Fact]
    public async Task HostEnricher_FillsAssignedUsers_DefaultFillsNone()
    {
        // Keys 1 and 2 make the page, so one user per row gives user-1 and user-2. The aggregate
        // in the request is expected not to stop enrichment.
        await using WebApplication enriched = (await Start(services => services.AddScoped<IEmailTemplateGridRowEnricher<int>, Enricher>())).App;
        await using WebApplication plain = (await Start()).App;
        const string request = """{"sort":"IDEmailTemplate-asc","aggregate":"Title-count","pageSize":2}""";

        (_, JsonElement body) = await Post(enriched, Grid, request);
        Assert.Equal(["user-1", "user-2"], body.GetProperty("data").EnumerateArray()
            .SelectMany(row => row.GetProperty("assignedUsers").EnumerateArray().Select(u => u.GetString())));

        (_, body) = await Post(plain, Grid, request);
        Assert.All(body.GetProperty("data").EnumerateArray(), row => Assert.Empty(row.GetProperty("assignedUsers").EnumerateArray()));
    }

    [Fact]
    public async Task Reads_NeedTheReadPolicy_UnlessAnonymousIsAllowed()
    {
        // An empty grid action leaves anonymous reads off, so the default policy applies.
        await using WebApplication closed = (await Start(grid: _ => { })).App;
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(closed, Grid, "{}")).Status);
        // The token's identity has an authentication type, so it counts as signed in even with no
        // claims; no token gives 401 and this one gives 200.
        Assert.Equal(HttpStatusCode.OK, (await Post(closed, Grid, "{}", Token(closed))).Status);

        // The read policy needs the reader role, so a signed-in user without it gets 403 rather
        // than 401.
        await using WebApplication policed = (await Start(
            services => services
                .AddSingleton(new EmailTemplateApiOptions { ReadPolicy = "Readers" })
                .AddAuthorization(o => o.AddPolicy("Readers", p => p.RequireRole("reader"))),
            _ => { })).App;
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(policed, Grid, "{}", Token(policed))).Status);
        Assert.Equal(HttpStatusCode.OK, (await Post(policed, Grid, "{}", Token(policed, new Claim(ClaimTypes.Role, "reader")))).Status);
    }

    [Fact]
    public async Task Route_FollowsRoutePrefix_IsRegistered_AndDisabledMapsNothing()
    {
        // The case registers the registry itself so that mapping records the route. The prefix's
        // leading and trailing slashes are expected to be trimmed, as Register does.
        EmailTemplateRouteRegistry registry = new();
        (WebApplication app, _) = await Start(services => services
            .AddSingleton(new EmailTemplateApiOptions { RoutePrefix = "/api/templates/" })
            .AddSingleton(registry));
        await using (app)
        {
            Assert.Equal(HttpStatusCode.OK, (await Post(app, "/api/templates/Grid", "{}")).Status);
            Assert.Equal(HttpStatusCode.NotFound, (await Post(app, Grid, "{}")).Status);
            Assert.Equal(
                new EmailTemplateRouteRegistry.Route("POST", "api/templates/Grid", EmailTemplateGridEndpointExtensions.EndpointName),
                Assert.Single(registry.Routes));
        }

        (WebApplication disabled, RouteHandlerBuilder? endpoint) = await Start(grid: o => o.Disabled = true);
        await using (disabled)
        {
            Assert.Null(endpoint);
            Assert.Equal(HttpStatusCode.NotFound, (await Post(disabled, Grid, "{}")).Status);
        }
    }

    [Fact]
    public void Prepare_CanonicalisesNames_AndAddsDefaultSortsOnlyToGoodRequests()
    {
        // Groups and Aggregates are null to check that Prepare replaces them with empty lists. The
        // member inside the composite checks that Prepare walks into composites.
        DataSourceRequest request = new()
        {
            Sorts = [new SortDescriptor("subject", ListSortDirection.Descending)],
            Filters = [new CompositeFilterDescriptor { FilterDescriptors = { new FilterDescriptor { Member = "active" } } }],
            Groups = null!,
            Aggregates = null!
        };
        // With no unknown names, the sorts are kept, canonicalised and followed by a sort on the
        // key.
        Assert.Empty(EmailTemplateGridQuery.Prepare(request));
        Assert.Equal(["Subject", "IDEmailTemplate"], request.Sorts.Select(s => s.Member));
        Assert.Equal("Active", ((FilterDescriptor)((CompositeFilterDescriptor)request.Filters[0]).FilterDescriptors[0]).Member);
        Assert.Empty(request.Groups);

        // A sort that is already on the key gets no second key sort.
        request = new() { Sorts = [new SortDescriptor("idemailtemplate", ListSortDirection.Descending)] };
        EmailTemplateGridQuery.Prepare(request);
        Assert.Equal(["IDEmailTemplate"], request.Sorts.Select(s => s.Member));

        // A group on no property and a filter with no member both come back as unknown names, the
        // null member as an empty string, and such a request gets no default sorts.
        request = new() { Groups = [new GroupDescriptor { Member = "nope" }], Filters = [new FilterDescriptor()] };
        Assert.Equal(["nope", ""], EmailTemplateGridQuery.Prepare(request));
        Assert.Empty(request.Sorts);
    }

    /// <summary>
    /// The defaults are registered first and the case's services last, so a case's registration of
    /// the same service is the one resolved. Without a grid action reads are anonymous, which lets
    /// most cases run without tokens.
    /// </summary>
    private static async Task<(WebApplication App, RouteHandlerBuilder? Endpoint)> Start(
        Action<IServiceCollection>? services = null,
        Action<EmailTemplateGridOptions>? grid = null)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddSingleton<IEmailTemplateLogic<int>>(new Logic(() => Templates.AsQueryable<IEmailTemplate<int>>()));
        builder.Services.AddEmailTemplateGrid<int>(grid ?? (o => o.AllowAnonymous = true));
        builder.Services.AddAuthorization().AddAuthentication().AddBearerToken();
        services?.Invoke(builder.Services);
        WebApplication app = builder.Build();
        RouteHandlerBuilder? endpoint = app.MapEmailTemplateGrid<int>();
        await app.StartAsync();

        return (app, endpoint);
    }

    private static async Task<(HttpStatusCode Status, JsonElement Body)> Post(WebApplication app, string path, string? json, string? token = null)
    {
        using HttpClient client = app.GetTestClient();
        client.DefaultRequestHeaders.Authorization = token is null ? null : new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response = await client.PostAsync(path, json is null ? null : new StringContent(json, Encoding.UTF8, "application/json"));
        string text = await response.Content.ReadAsStringAsync();

        // Answers with no body, as the 401, 403 and 404 answers here are expected to be, give a
        // default element instead of a parse error.
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement);
    }

    /// <summary>A bearer token for a signed-in user with the given claims.</summary>
    private static string Token(WebApplication app, params Claim[] claims) =>
        app.Services.GetRequiredService<IOptionsMonitor<BearerTokenOptions>>().Get(BearerTokenDefaults.AuthenticationScheme)
            .BearerTokenProtector.Protect(new AuthenticationTicket(
                new ClaimsPrincipal(new ClaimsIdentity(claims, "test")),
                new AuthenticationProperties { ExpiresUtc = DateTimeOffset.UtcNow.AddHours(1) },
                BearerTokenDefaults.AuthenticationScheme));

    /// <summary>
    /// Rows are read by their camelCase key name, idEmailTemplate.
    /// </summary>
    private static int[] Ids(JsonElement rows) =>
        rows.EnumerateArray().Select(row => row.GetProperty("idEmailTemplate").GetInt32()).ToArray();

    /// <summary>
    /// Subject and Description repeat the title, so each template needs only its key, title, type
    /// and active flag.
    /// </summary>
    private record Template(int IDEmailTemplate, string Title, string EmailTemplateType, bool Active) : IEmailTemplate<int>
    {
        public string Subject => Title;

        public string Description => Title;
    }

    /// <summary>
    /// The delegate runs on each call, so a case can make GetEmailTemplates throw.
    /// </summary>
    private sealed class Logic(Func<IQueryable<IEmailTemplate<int>>> templates) : IEmailTemplateLogic<int>
    {
        public IQueryable<IEmailTemplate<int>> GetEmailTemplates() => templates();
    }

    /// <summary>
    /// Adds one name per row, user- followed by its key, so a case can see which rows were
    /// enriched.
    /// </summary>
    private sealed class Enricher : IEmailTemplateGridRowEnricher<int>
    {
        public Task EnrichAsync(IReadOnlyList<EmailTemplateGridRow<int>> rows, HttpContext httpContext, CancellationToken cancellationToken)
        {
            foreach (EmailTemplateGridRow<int> row in rows)
            {
                row.AssignedUsers.Add("user-" + row.IDEmailTemplate);
            }

            return Task.CompletedTask;
        }
    }
}
