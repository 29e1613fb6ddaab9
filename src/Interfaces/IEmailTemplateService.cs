/*
 * Declares asynchronous rendering, validation, field-metadata and sample-data operations over
 * templates keyed by a value-type TKey, driven by dictionary context or type names.
 */
namespace Talrenia.EmailTemplate.Angular.Interfaces;

public interface IEmailTemplateService<TKey> where TKey : struct, IEquatable<TKey>
{
    Task<Models.TemplateRenderResult<TKey>> RenderTemplateAsync(Common.Models.IEmailTemplate<TKey> template, Dictionary<string, object> context);
    Task<Models.TemplateValidationResult> ValidateTemplateAsync(string templateType, string templateContent, string? subjectContent = null);
    Task<Models.EmailTemplateMetadata> GetAvailableFieldsAsync(string templateType);
    Task<Dictionary<string, object>> GetSampleDataAsync(string templateType);
}
