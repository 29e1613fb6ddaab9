/*
 * Builds the example host that both test classes start through WebApplicationFactory<Program>,
 * which is why Program is declared partial and public at the end. The host uses MVC controllers
 * and an EF Core in-memory store for int-keyed templates. It registers the library's services,
 * then the example service, then the Handlebars engine.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailTemplate.Angular.Example;
using Talrenia.EmailTemplate.Angular.Extensions;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddDbContext<IEmailNoteDbContext<int>, EmailNoteDbContext<int>>(
    options => options.UseInMemoryDatabase("EmailTemplates"));
builder.Services.AddEmailTemplateServices<int>();
// Registered after the library services. A test checks that this call leaves an earlier logic
// registration as the last one for IEmailTemplateLogic<int>.
builder.Services.AddEmailTemplateService<ExampleEmailTemplateService, int>();
builder.Services.AddSingleton<IEmailTemplateEngine, HandlebarsEmailTemplateEngine>();

var app = builder.Build();
app.MapControllers();
app.Run();

public partial class Program;
