/*
 * Resolves the template service and logic straight from the example host's container and calls
 * them directly. This covers failure messages, argument orders and methods that the HTTP tests
 * cannot reach. Order builds an unsaved Order-type entity in memory, so render and validate calls
 * need no store. Logic tests that do save use ids returned by AddEmailTemplate and an id no test
 * creates, so data shared with other tests does not affect them.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.EmailNote.Data;
using Talrenia.EmailTemplate.Angular.Extensions;
using Talrenia.EmailTemplate.Angular.Interfaces;
using Talrenia.EmailTemplate.Angular.Logic;

namespace Talrenia.EmailTemplate.Angular.Tests;

/// <summary>The template service and the logic calls that no route reaches, as the example host registers them.</summary>
public class ServiceAndLogicTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Must equal the host's SiteUrl setting, because the override returns that setting unchanged.
    /// </summary>
    private const string SiteUrl = "http://localhost:5080";

    /// <summary>
    /// Each call opens a new scope, so two Get calls in one test receive separate scoped instances.
    /// </summary>
    private T Get<T>() => factory.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    private static EmailTemplateEntity<int> Order(string subject, string body)
        => new() { Title = "Order", Subject = subject, EmailBody = body, EmailTemplateType = "Order" };

    [Fact]
    public async Task RenderTemplateAsync_puts_SiteUrl_into_the_context()
    {
        // The body names SiteUrl, but the model passes only OrderNumber, so the rendered URL must
        // come from the service adding it to the context. OrderNumber 5 gives the subject "Order
        // 5".
        var result = await Get<IEmailTemplateService<int>>().RenderTemplateAsync(
            Order("Order {{OrderNumber}}", "Visit {{SiteUrl}}"), new Dictionary<string, object> { ["OrderNumber"] = 5 });
        Assert.True(result.IsSuccess);
        Assert.Equal("Order 5", result.RenderedSubject);
        Assert.Equal("Visit " + SiteUrl, result.RenderedBody);
    }

    [Fact]
    public async Task RenderTemplateAsync_reports_null_template_and_engine_errors_as_failures()
    {
        var service = Get<IEmailTemplateService<int>>();
        // A null template comes back as a failed result with this message instead of an exception.
        Assert.Equal("Template is null", (await service.RenderTemplateAsync(null, new())).ErrorMessage);

        var broken = Order("x", "{{#each Items}}");
        var result = await service.RenderTemplateAsync(broken, new());
        Assert.False(result.IsSuccess);
        // The failed result still carries the very template instance that was passed in.
        Assert.Same(broken, result.Template);
    }

    [Fact]
    public async Task ValidateTemplateAsync_checks_body_and_subject_against_the_type()
    {
        var service = Get<IEmailTemplateService<int>>();
        Assert.True((await service.ValidateTemplateAsync("Order", "{{#each Items}}{{this}}{{/each}}", "{{CustomerName}}")).IsValid);

        // The arguments run type, body, subject. Errors are listed body first, then subject, with
        // longer prefixes than the Validate route's "Body:" and "Subject:".
        var invalid = await service.ValidateTemplateAsync("Order", "{{#if Total}}", "{{/if}}");
        Assert.False(invalid.IsValid);
        Assert.Equal(2, invalid.Errors.Count);
        Assert.StartsWith("Email Body validation error", invalid.Errors[0]);
        Assert.StartsWith("Subject validation error", invalid.Errors[1]);

        // An unknown type yields one general error even though the plain body would pass, and the
        // subject can be left out.
        var unknownType = await service.ValidateTemplateAsync("Nothing", "Hi");
        Assert.False(unknownType.IsValid);
        Assert.StartsWith("Template validation error", Assert.Single(unknownType.Errors));
    }

    [Fact]
    public async Task GetAvailableFieldsAsync_adds_the_SiteUrl_field()
    {
        var metadata = await Get<IEmailTemplateService<int>>().GetAvailableFieldsAsync("Order");
        Assert.True(metadata.IsValid);
        Assert.Contains(metadata.Fields, f => f.Name == "Total");
        // Exactly one SiteUrl field is added, and its example is the configured site URL.
        Assert.Equal(SiteUrl, Assert.Single(metadata.Fields, f => f.Name == "SiteUrl").Example);

        // An empty type fails with a message instead of a 400, since no HTTP layer is involved.
        var blank = await Get<IEmailTemplateService<int>>().GetAvailableFieldsAsync("");
        Assert.False(blank.IsValid);
        Assert.Equal("Template type is required", blank.ErrorMessage);
    }

    [Fact]
    public async Task GetSampleDataAsync_fills_the_type_and_adds_SiteUrl()
    {
        var data = await Get<IEmailTemplateService<int>>().GetSampleDataAsync("Order");
        Assert.Equal(SiteUrl, data["SiteUrl"]);
        Assert.True(data.ContainsKey("OrderNumber"));
        Assert.True(data.ContainsKey("Items"));

        var tree = await Get<IEmailTemplateService<int>>().GetSampleDataAsync("Tree");
        // Nested objects come back as string-keyed dictionaries. The self-reference stops one
        // level down with a null Parent.
        var parent = Assert.IsType<Dictionary<string, object>>(tree["Parent"]);
        Assert.Null(parent["Parent"]);
        // Scores, an int array, stays null. Labels, a string dictionary, becomes an empty
        // List<object>, which serializes as the JSON array the API test sees.
        Assert.Null(tree["Scores"]);
        Assert.Empty(Assert.IsType<List<object>>(tree["Labels"]));
    }

    /// <summary>
    /// Adds nothing to the base logic. It exists only so a registration can be told apart by its
    /// type.
    /// </summary>
    private class CustomLogic(IEmailNoteDbContext<int> db, ITemplateRenderer renderer) : BaseEmailTemplateLogic<int>(db, renderer);

    [Fact]
    public void AddEmailTemplateService_keeps_a_logic_registered_before_it()
    {
        var services = new ServiceCollection().AddEmailTemplateServices<int, CustomLogic>()
            .AddEmailTemplateService<Example.ExampleEmailTemplateService, int>();
        // The container resolves the last descriptor for a service type, so CustomLogic staying
        // last means AddEmailTemplateService did not replace the custom logic.
        Assert.Equal(typeof(CustomLogic), services.Last(d => d.ServiceType == typeof(IEmailTemplateLogic<int>)).ImplementationType);
    }

    [Fact]
    public async Task RenderEmailTemplate_renders_a_stored_template_or_reports_it_missing()
    {
        var logic = Get<IEmailTemplateLogic<int>>();
        // The entity is stored through the logic and returned with its assigned id.
        var saved = await logic.AddEmailTemplate(Order("Order {{OrderNumber}}", "Hi {{lowercase CustomerName}}"));

        // The model is an anonymous object, not a dictionary, and lowercase turns "ANN" into
        // "ann".
        var result = await logic.RenderEmailTemplate(saved.IDEmailTemplate, new { OrderNumber = 3, CustomerName = "ANN" });
        Assert.True(result.IsSuccess);
        Assert.Equal("Order 3", result.RenderedSubject);
        Assert.Equal("Hi ann", result.RenderedBody);

        var missing = await logic.RenderEmailTemplate(987654, new { });
        Assert.False(missing.IsSuccess);
        // The not-found message includes the requested id.
        Assert.Equal("Template with ID 987654 not found", missing.ErrorMessage);
    }

    [Fact]
    public async Task GetTemplateMetadata_gives_the_type_and_its_fields_or_reports_it_missing()
    {
        var logic = Get<IEmailTemplateLogic<int>>();
        var saved = await logic.AddEmailTemplate(Order("s", "b"));

        // The type is taken from the stored template's EmailTemplateType, and then that type's
        // fields are listed.
        var metadata = await logic.GetTemplateMetadata(saved.IDEmailTemplate);
        Assert.True(metadata.IsValid);
        Assert.Equal("Order", metadata.TemplateType);
        Assert.Contains(metadata.Fields, f => f.Name == "OrderDate");

        Assert.False((await logic.GetTemplateMetadata(987654)).IsValid);
    }

    [Fact]
    public void ValidateEmailTemplate_requires_each_part_and_valid_syntax()
    {
        var logic = Get<IEmailTemplateLogic<int>>();
        Assert.True(logic.ValidateEmailTemplate(Order("s", "b")).IsValid);

        var empty = logic.ValidateEmailTemplate(new EmailTemplateEntity<int>());
        // An empty entity fails on Title, Subject and EmailBody in that order. EmailTemplateType
        // is not among the required keys.
        Assert.Equal(["Title", "Subject", "EmailBody"], empty.Errors.Keys);

        var badSyntax = logic.ValidateEmailTemplate(Order("{{#if a}}", "ok"));
        // A syntax error is filed under the part it occurs in, with a single message starting
        // "Invalid template syntax".
        Assert.StartsWith("Invalid template syntax", Assert.Single(badSyntax.Errors["Subject"]));
    }

    [Fact]
    public async Task Renderer_helpers_format_compare_and_compute()
    {
        var result = await Get<IEmailTemplateLogic<int>>().PreviewEmailTemplate(Order("{{uppercase A}}",
            "{{formatDate When 'yyyy-MM-dd'}}|{{formatNumber N 2}}|{{#ifEquals A 'x'}}yes{{else}}no{{/ifEquals}}|{{default Blank 'none'}}|"
            + "{{truncate Text 8}}|{{join Items '-'}}|{{add 2 3}}|{{divide 1 0}}|{{percentage 1 4}}|{{formatCurrency N}}|{{formatCurrency N 'GBP'}}"),
            new { When = new DateTime(2026, 1, 2), N = 1234.5m, A = "x", Blank = "", Text = "abcdefghijkl", Items = new[] { "a", "b" } });
        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal("X", result.RenderedSubject);
        // Traces each helper in order. formatNumber with 2 gives 1,234.50, and ifEquals matches
        // "x". default treats the empty string as missing and gives "none". truncate to 8 keeps 5
        // letters plus "...". join uses "-". add 2 3 gives 5, and divide by zero prints nothing
        // instead of failing. percentage 1 4 gives 25.0%, and formatCurrency gives dollars by
        // default and pounds for 'GBP'.
        Assert.Equal("2026-01-02|1,234.50|yes|none|abcde...|a-b|5||25.0%|$1,234.50|£1,234.50", result.RenderedBody);
    }
}
