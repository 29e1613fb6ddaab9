/*
 * Supplies the concrete int-keyed pieces that the base email-template library needs in order to
 * run as a web API. The controller only fixes the generic arguments and passes the logic and
 * logger to its base class, which holds all the actions. The service adds a single override to the
 * base template service, and Program.cs registers that service. OrderViewModel becomes a template
 * type because it carries the EmailViewModel attribute, not because anything registers it.
 */
using Microsoft.Extensions.Caching.Memory;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailTemplate.Angular.Controllers;
using Talrenia.EmailTemplate.Angular.Interfaces;
using Talrenia.EmailTemplate.Angular.Logic;
using Talrenia.EmailTemplate.Angular.Models;

namespace Talrenia.EmailTemplate.Angular.Example
{
    /// <summary>The routes are api/EmailTemplate/{action}.</summary>
    public class EmailTemplateController(IEmailTemplateLogic<int> templateLogic, ILogger<EmailTemplateController> logger)
        : BaseEmailTemplateController<int, EmailTemplateEntity<int>, EmailTemplateViewModel<int, EmailTemplateEntity<int>>>(templateLogic, logger);

    /// <summary>The template service; the site URL comes from the SiteUrl setting.</summary>
    public class ExampleEmailTemplateService(
        IMemoryCache cache,
        ILogger<ExampleEmailTemplateService> logger,
        IEmailTemplateEngine templateEngine,
        IEmailTemplateLogic<int> emailTemplateLogic,
        IConfiguration configuration)
        : BaseEmailTemplateService<int>(cache, logger, templateEngine, emailTemplateLogic)
    {
        /// <summary>
        /// Gives null when the setting is absent. The service tests expect rendered bodies, field
        /// examples and sample data to hold exactly their SiteUrl constant, so the host
        /// configuration must supply that same value.
        /// </summary>
        protected override string GetSiteUrl() => configuration["SiteUrl"];
    }

    /// <summary>The one template type of the example.</summary>
    [EmailViewModel("Order")]
    public class OrderViewModel
    {
        /// <summary>
        /// The API tests expect the Fields action to list exactly these five names in alphabetical
        /// order. They also expect SampleData to give OrderNumber as a number and Items as an
        /// array, so adding, renaming or retyping a property here changes those results.
        /// </summary>
        public string CustomerName { get; set; }
        public int OrderNumber { get; set; }
        public decimal Total { get; set; }
        public DateTime OrderDate { get; set; }
        public List<string> Items { get; set; } = new();
    }
}
