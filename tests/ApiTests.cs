/*
 * Calls each controller action over HTTP against the example host and checks status codes and JSON
 * bodies. The class fixture shares one factory and client across all the tests, so templates saved
 * by one test can still be present in another. For that reason the tests look up their own fresh
 * ids and use Contains instead of exact lists. Request bodies are anonymous objects serialized
 * with camelCase names. Answers are read as raw JsonElement trees, so a property lookup fails if
 * the server's JSON naming changes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Talrenia.EmailTemplate.Angular.Tests;

/// <summary>Each action of the base controller through the example host.</summary>
public class ApiTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    private const string Base = "/api/EmailTemplate/";
    private readonly HttpClient client = factory.CreateClient();

    /// <summary>
    /// Reads the whole body as text and returns the parsed root, so a missing property throws
    /// inside the test instead of giving a default value.
    /// </summary>
    private async Task<JsonElement> Json(HttpResponseMessage response)
        => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Id 0 asks the server to create a template, and any other id asks it to update that one. The
    /// default subject and body use only Order fields and are valid Handlebars, so only the title
    /// differs between calls unless a test overrides them.
    /// </summary>
    private Task<HttpResponseMessage> Save(int id, string title, string subject = "Order {{OrderNumber}}", string body = "Hi {{CustomerName}}")
        => client.PostAsJsonAsync(Base + "Save", new
        {
            emailTemplate = new { idEmailTemplate = id, title, subject, emailBody = body, emailTemplateType = "Order" }
        });

    /// <summary>
    /// Creates a template and reads back the id the store assigned, so each test has its own record
    /// whatever other tests left behind.
    /// </summary>
    private async Task<int> Create(string title)
        => (await Json(await Save(0, title))).GetProperty("emailTemplate").GetProperty("idEmailTemplate").GetInt32();

    [Fact]
    public async Task Save_creates_with_201_and_updates_with_200()
    {
        var created = await Save(0, "First");
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await Json(created)).GetProperty("emailTemplate").GetProperty("idEmailTemplate").GetInt32();
        // The id is declared as a database identity, so a value above zero shows the store
        // assigned it instead of keeping the posted 0.
        Assert.True(id > 0);
        // The Location header must point at the GetById route with the new id as a query value.
        Assert.EndsWith("GetById?id=" + id, created.Headers.Location!.ToString());

        // Saving again with the returned id updates the same record and answers 200 instead of
        // 201.
        var updated = await Save(id, "Renamed");
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        Assert.Equal("Renamed", (await Json(updated)).GetProperty("emailTemplate").GetProperty("title").GetString());
    }

    [Fact]
    public async Task Save_with_bad_syntax_is_400_under_EmailTemplate_and_stores_nothing()
    {
        // The body opens an if block and never closes it. The answer is 400 with the message filed
        // under the EmailTemplate key of the errors object and marked as coming from the body.
        var response = await Save(0, "Broken", body: "{{#if Total}}");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Body:", (await Json(response)).GetProperty("errors").GetProperty("EmailTemplate")[0].GetString());
        // Searches the whole list text for the title, which shows that the failed save stored
        // nothing.
        Assert.DoesNotContain("Broken", await client.GetStringAsync(Base + "Get"));

        // A missing template object is also a bad request, not a server error.
        var noTemplate = await client.PostAsJsonAsync(Base + "Save", new { emailTemplate = (object)null });
        Assert.Equal(HttpStatusCode.BadRequest, noTemplate.StatusCode);
    }

    [Fact]
    public async Task Get_lists_saved_templates()
    {
        var id = await Create("Listed");
        var list = await Json(await client.GetAsync(Base + "Get"));
        // Uses Contains because other tests in the fixture also add templates to the same list.
        Assert.Contains(list.EnumerateArray(), t => t.GetProperty("idEmailTemplate").GetInt32() == id && t.GetProperty("title").GetString() == "Listed");
    }

    [Fact]
    public async Task GetById_returns_the_template()
    {
        var id = await Create("ById");
        var template = (await Json(await client.GetAsync(Base + "GetById?id=" + id))).GetProperty("emailTemplate");
        Assert.Equal("ById", template.GetProperty("title").GetString());
        Assert.Equal("Order", template.GetProperty("emailTemplateType").GetString());
    }

    [Fact]
    public async Task NewEmailTemplate_is_blank_and_not_stored()
    {
        // The blank template has id 0 and a null title. Asking GetById for id 0 then gives 404,
        // which shows the blank was never stored.
        var template = (await Json(await client.GetAsync(Base + "NewEmailTemplate"))).GetProperty("emailTemplate");
        Assert.Equal(0, template.GetProperty("idEmailTemplate").GetInt32());
        Assert.Equal(JsonValueKind.Null, template.GetProperty("title").ValueKind);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(Base + "GetById?id=0")).StatusCode);
    }

    [Fact]
    public async Task Delete_removes_the_template()
    {
        var id = await Create("Deleted");
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync(Base + "Delete?id=" + id)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(Base + "GetById?id=" + id)).StatusCode);
    }

    [Fact]
    public async Task Missing_or_unreadable_ids_are_404_and_400()
    {
        // No test creates an id this high, so it stands for a template that does not exist, for
        // both reading and deleting.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(Base + "GetById?id=987654")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync(Base + "Delete?id=987654")).StatusCode);
        // A non-numeric id cannot bind to the int parameter, so the answer is 400, not 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync(Base + "GetById?id=abc")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync(Base + "Delete?id=abc")).StatusCode);
    }

    [Fact]
    public async Task Preview_renders_with_helpers_and_reports_failures_as_invalid()
    {
        // Traces the helpers: "ann" goes through uppercase to give "ANN", and 1234.5 goes through
        // formatCurrency to give "$1,234.50", with grouping and two decimals. OrderNumber 7 fills
        // the subject, giving "Order 7".
        var result = await Json(await client.PostAsJsonAsync(Base + "Preview", new
        {
            templateType = "Order",
            subject = "Order {{OrderNumber}}",
            emailBody = "Hi {{uppercase CustomerName}}, total {{formatCurrency Total}}",
            sampleData = new Dictionary<string, object> { ["CustomerName"] = "ann", ["OrderNumber"] = 7, ["Total"] = 1234.5 }
        }));
        Assert.True(result.GetProperty("isValid").GetBoolean());
        Assert.Equal("Order 7", result.GetProperty("renderedSubject").GetString());
        Assert.Equal("Hi ANN, total $1,234.50", result.GetProperty("renderedBody").GetString());

        // A render failure is reported inside a 200 answer, with isValid false and at least one
        // non-empty error. Subject and type are left out here and do not change that.
        var broken = await client.PostAsJsonAsync(Base + "Preview", new { emailBody = "{{#each Items}}" });
        Assert.Equal(HttpStatusCode.OK, broken.StatusCode);
        var brokenResult = await Json(broken);
        Assert.False(brokenResult.GetProperty("isValid").GetBoolean());
        Assert.NotEmpty(brokenResult.GetProperty("errors")[0].GetString()!);
    }

    [Fact]
    public async Task Preview_walks_posted_lists_and_nested_objects()
    {
        // Sent as raw JSON so that Items arrives as a JSON array and Customer as a JSON object.
        // The asserts show that the server turns them into values Handlebars can loop over, join
        // and reach with a dotted path.
        var request = """
            {"templateType":"Order","subject":"{{Customer.Name}}",
             "emailBody":"{{#each Items}}[{{this}}]{{/each}} joined={{join Items \", \"}}",
             "sampleData":{"Items":["a","b"],"Customer":{"Name":"Ann"}}}
            """;
        var result = await Json(await client.PostAsync(Base + "Preview", new StringContent(request, System.Text.Encoding.UTF8, "application/json")));
        Assert.Equal("Ann", result.GetProperty("renderedSubject").GetString());
        var body = result.GetProperty("renderedBody").GetString();
        Assert.Contains("[a][b]", body);
        Assert.Contains("a, b", body);
    }

    [Fact]
    public async Task Fields_lists_the_view_model_properties()
    {
        var result = await Json(await client.GetAsync(Base + "Fields?templateType=Order"));
        var names = result.GetProperty("availableFields").EnumerateArray().Select(f => f.GetProperty("name").GetString()).ToList();
        // Via this route the list holds exactly the view-model properties in name order. It has no
        // SiteUrl entry, unlike the service's GetAvailableFieldsAsync, which adds one.
        Assert.Equal(["CustomerName", "Items", "OrderDate", "OrderNumber", "Total"], names);

        var tree = await Json(await client.GetAsync(Base + "Fields?templateType=Tree"));
        var treeNames = tree.GetProperty("availableFields").EnumerateArray().Select(f => f.GetProperty("name").GetString()).ToList();
        // Replies is listed even though its item type is TreeViewModel itself. Meta.Customer.Name
        // can only come from the value set in Meta's initializer, so dictionary fields are read
        // from an instance, not only from declared types.
        Assert.Contains("Replies", treeNames);
        Assert.Contains("Meta.Customer.Name", treeNames);
    }

    [Fact]
    public async Task SampleData_fills_the_view_model()
    {
        // Dictionary keys keep their PascalCase names in the JSON, unlike the camelCase property
        // names around them.
        var data = (await Json(await client.GetAsync(Base + "SampleData?templateType=Order"))).GetProperty("sampleData");
        Assert.Equal(JsonValueKind.Number, data.GetProperty("OrderNumber").ValueKind);
        Assert.Equal(JsonValueKind.Array, data.GetProperty("Items").ValueKind);

        var tree = (await Json(await client.GetAsync(Base + "SampleData?templateType=Tree"))).GetProperty("sampleData");
        // The sample fills Parent one level deep, with the string property set to its own name. It
        // then leaves the next Parent null, so the self-reference does not recurse without end.
        Assert.Equal("Name", tree.GetProperty("Parent").GetProperty("Name").GetString());
        Assert.Equal(JsonValueKind.Null, tree.GetProperty("Parent").GetProperty("Parent").ValueKind);
        // Replies gets two sample items, while the int array Scores stays null and the string
        // dictionary Labels comes back as an array.
        Assert.Equal(2, tree.GetProperty("Replies").GetArrayLength());
        Assert.Equal(JsonValueKind.Null, tree.GetProperty("Scores").ValueKind);
        Assert.Equal(JsonValueKind.Array, tree.GetProperty("Labels").ValueKind);
    }

    [Fact]
    public async Task Fields_and_SampleData_need_a_template_type()
    {
        // A type that is only a space counts as missing, just like leaving the query value out,
        // and both give 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync(Base + "Fields?templateType=%20")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync(Base + "SampleData")).StatusCode);
        // An unknown but non-blank type is not an error: it gives 200 with an empty sampleData
        // object.
        var unknown = await Json(await client.GetAsync(Base + "SampleData?templateType=Nothing"));
        Assert.Empty(unknown.GetProperty("sampleData").EnumerateObject());
    }

    [Fact]
    public async Task Types_lists_the_marked_view_models()
    {
        // Exactly these two types carry EmailViewModel in the loaded assemblies: Order in the host
        // and Tree in this test assembly. Marking any other class breaks this check.
        Assert.Equal(["Order", "Tree"], await client.GetFromJsonAsync<List<string>>(Base + "Types"));
    }

    [Fact]
    public async Task Validate_reports_syntax_errors_of_subject_and_body()
    {
        // The helper call and the field names are checked only for syntax here, with no template
        // type given.
        var valid = await Json(await client.PostAsJsonAsync(Base + "Validate", new { subject = "{{Total}}", emailBody = "{{uppercase CustomerName}}" }));
        Assert.True(valid.GetProperty("isValid").GetBoolean());

        var invalid = await Json(await client.PostAsJsonAsync(Base + "Validate", new { subject = "{{#if a}}", emailBody = "{{/each}}" }));
        Assert.False(invalid.GetProperty("isValid").GetBoolean());
        // Both parts are checked even after the subject fails. The subject error comes first with
        // "Subject:" and the body error second with "Body:", the reverse of the service's
        // ValidateTemplateAsync order.
        var errors = invalid.GetProperty("errors").EnumerateArray().Select(e => e.GetString()).ToList();
        Assert.Equal(2, errors.Count);
        Assert.StartsWith("Subject:", errors[0]);
        Assert.StartsWith("Body:", errors[1]);
    }
}

/// <summary>A view model that refers to itself and has array and dictionary properties.</summary>
[Talrenia.EmailNote.Helpers.EmailViewModel("Tree")]
public class TreeViewModel
{
    public string Name { get; set; }
    /// <summary>
    /// Refers to its own type, which the field and sample builders must stop on.
    /// </summary>
    public TreeViewModel Parent { get; set; }
    public List<TreeViewModel> Replies { get; set; } = new();
    public int[] Scores { get; set; }
    public Dictionary<string, string> Labels { get; set; }
    /// <summary>
    /// The nested Customer dictionary exists only in this initializer and is the source of the
    /// flattened field Meta.Customer.Name.
    /// </summary>
    public Dictionary<string, object> Meta { get; set; } = new() { ["Customer"] = new Dictionary<string, object> { ["Name"] = "Ann" } };
}
