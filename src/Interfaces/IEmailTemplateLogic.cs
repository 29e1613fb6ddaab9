/*
 * Declares the template logic that the controller delegates to: storage (add, save, delete,
 * lookup, query), rendering and preview, field and metadata lookup, and content validation, all
 * keyed by a value-type TKey.
 */
using Talrenia.EmailNote.Helpers;
using Talrenia.Common.Models;
using Talrenia.Common.Validation;
using Talrenia.EmailTemplate.Angular.Models;

namespace Talrenia.EmailTemplate.Angular.Interfaces;

public interface IEmailTemplateLogic<TKey> where TKey : struct, IEquatable<TKey>
{
    Task<IEmailTemplate<TKey>> AddEmailTemplate(IEmailTemplate<TKey> vm);
    Task<bool> DeleteEmailTemplate(TKey id);
    /// <summary>
    /// The view model type must wrap TTemplate with the same key, which lets callers get back their
    /// own concrete view model.
    /// </summary>
    Task<TEmailTemplateViewModel> GetEmailTemplate<TEmailTemplateViewModel, TTemplate>(TKey id, CancellationToken cancellationToken = default) where TEmailTemplateViewModel : EmailTemplateViewModel<TKey, TTemplate>, new() where TTemplate : class, IEmailTemplate<TKey>, new();
    IEmailTemplate<TKey> NewEmailTemplate();
    /// <summary>
    /// Pairs with AddEmailTemplate: the controller calls this one when the key is not
    /// default(TKey).
    /// </summary>
    Task<IEmailTemplate<TKey>> SaveEmailTemplate(IEmailTemplate<TKey> vm);
    Task<TemplateRenderResult> RenderEmailTemplate(TKey id, object data, CancellationToken cancellationToken = default);
    Task<TemplateRenderResult> PreviewEmailTemplate(IEmailTemplate<TKey> template, object data);
    Task<List<EmailTemplateField>> GetTemplateFields(TKey id);
    Task<List<EmailTemplateField>> GetTemplateFieldsFromType(string templateType);
    Task<EmailTemplateMetadata> GetTemplateMetadata(TKey id);
    ModelStateTracker ValidateEmailTemplate(IEmailTemplate<TKey> emailTemplate);
    Task<EmailTemplateValidationResult> ValidateTemplateContent(string subject, string body);
    Task<List<string>> GetEmailTemplateTypes();
    /// <summary>
    /// Returned as a query; the controller materializes it with ToList.
    /// </summary>
    IQueryable<IEmailTemplate<TKey>> GetEmailTemplates();
    Task<Dictionary<string, object>> GetSampleDataForType(string templateType);
}
