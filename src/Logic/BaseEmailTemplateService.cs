/*
 * Builds sample view-model objects and renders, validates and describes email templates against
 * them. A template type name is matched to a class carrying EmailViewModelAttribute, which is
 * instantiated and filled with generated values by PopulateSampleData and GenerateSampleValue.
 * Validation renders the template against that sample object copied into a dictionary. Preview
 * data comes from the same object after ConvertToHandlebarsDictionary turns it into nested
 * dictionaries and lists. Field metadata comes from the injected logic and is kept in the memory
 * cache; every render and every preview context gets a SiteUrl entry from the subclass's
 * GetSiteUrl.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Collections;
using System.Reflection;
using Talrenia.Common.Helpers;
using Talrenia.Common.Models;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailTemplate.Angular.Helpers;
using Talrenia.EmailTemplate.Angular.Interfaces;
using Talrenia.EmailTemplate.Angular.Models;

namespace Talrenia.EmailTemplate.Angular.Logic
{
    /// <summary>
    /// Subclasses must supply GetSiteUrl. The other members are shared by all template types
    /// handled through one instance.
    /// </summary>
    public abstract class BaseEmailTemplateService<TKey> : IEmailTemplateService<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Its value is written into every render and preview context under "SiteUrl", and is used
        /// as the example for the SiteUrl field.
        /// </summary>
        protected abstract string GetSiteUrl();
        /// <summary>
        /// The template type name is appended to this, so each template type has its own cache
        /// entry.
        /// </summary>
        protected const string FIELD_METADATA_CACHE_KEY_PREFIX = "FieldMetadata_";

        protected IMemoryCache Cache { get; }
        protected ILogger Logger { get; }
        protected IEmailTemplateLogic<TKey> EmailTemplateLogic { get; }

        protected IEmailTemplateEngine TemplateEngine { get; }
        /// <summary>
        /// Class types currently being built by GenerateSampleValue. A type is added before its
        /// instance is populated and removed afterwards, so it is blocked only along the current
        /// nesting path.
        /// </summary>
        private readonly HashSet<Type> _typesBeingSampled = new();
        protected BaseEmailTemplateService(
            IMemoryCache cache,
            ILogger logger,
            IEmailTemplateEngine templateEngine,
            IEmailTemplateLogic<TKey> emailTemplateLogic)
        {
            Cache = cache;
            Logger = logger;
            TemplateEngine = templateEngine;
            EmailTemplateLogic = emailTemplateLogic;
        }

        /// <summary>
        /// Renders an email template with the provided context
        /// </summary>
        public async Task<TemplateRenderResult<TKey>> RenderTemplateAsync(IEmailTemplate<TKey> template, Dictionary<string, object> context)
        {
            // A null template gives a failure result without calling the engine. Template is left
            // unset in that result.
            if (template == null)
            {
                return new TemplateRenderResult<TKey>
                {
                    IsSuccess = false,
                    ErrorMessage = "Template is null",
                    RenderedBody = string.Empty,
                    RenderedSubject = string.Empty
                };
            }

            try
            {
                // SiteUrl is written into the caller's dictionary and replaces any value already
                // stored under that key. The body and the subject are each rendered with a new
                // empty dictionary as the third argument. A missing body or subject is rendered as
                // an empty string.
                Logger.LogDebug("Rendering template: {TemplateId} - {TemplateTitle}", template.GetId(), template.Title);

                // Add SiteUrl to context
                context["SiteUrl"] = GetSiteUrl();

                // Render the template body
                var renderedBody = await TemplateEngine.RenderAsync(template.EmailBody ?? string.Empty, context, new Dictionary<string, object>());

                // Render the subject if it exists
                var renderedSubject = await TemplateEngine.RenderAsync(template.Subject ?? string.Empty, context, new Dictionary<string, object>());

                // This is reached only when both renders finish. An exception from either render
                // goes to the catch below.
                return new TemplateRenderResult<TKey>
                {
                    IsSuccess = true,
                    RenderedBody = renderedBody,
                    RenderedSubject = renderedSubject,
                    Template = template
                };
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error rendering template: {TemplateId}", template.GetId());
                // The exception message is passed back as ErrorMessage instead of being rethrown.
                // The template is still attached to the result.
                return new TemplateRenderResult<TKey>
                {
                    IsSuccess = false,
                    ErrorMessage = ex.Message,
                    RenderedBody = string.Empty,
                    RenderedSubject = string.Empty,
                    Template = template
                };
            }
        }

        /// <summary>
        /// Validates a template's syntax and variables
        /// </summary>
        public async Task<TemplateValidationResult> ValidateTemplateAsync(string templateType, string templateContent, string? subjectContent = null)
        {
            // Starts as valid. The result is made invalid only by errors collected below.
            var result = new TemplateValidationResult
            {
                IsValid = true,
                Errors = new List<string>()
            };

            // The sample object is built from templateType. An unknown type makes the First call
            // in CreateTypedGenericContext throw, and the outer catch turns that into a single
            // validation error.
            try
            {
                // Create a minimal test context
                var context = CreateTypedGenericContext(templateType);
                // Fills this dictionary from the sample object so that the engine sees the same
                // property names the template will use.
                var testContextDict = new Dictionary<string, object>();
                context.ReflectionCopyToDictionary(testContextDict);

                // Validate template body
                if (!string.IsNullOrEmpty(templateContent))
                {
                    try
                    {
                        // This render is done only for its exceptions and the output is discarded.
                        // An empty body is not rendered and counts as valid.
                        await TemplateEngine.RenderAsync(templateContent, testContextDict, new Dictionary<string, object>());
                    }
                    catch (Exception ex) when (ex.Message.Contains("Parameter count mismatch", StringComparison.OrdinalIgnoreCase))
                    {
                        // This error typically occurs with handlebars templates using helpers that require additional parameters
                        // This could be expected during actual rendering, so we'll treat it as a warning rather than an error
                        Logger.LogWarning("Template uses Handlebars helpers that may require additional parameters during actual rendering: {Message}", ex.Message);
                        // Don't add this as a validation error - it might be valid during actual rendering
                    }
                    catch (Exception ex)
                    {
                        // Any other exception counts against validity. The subject is still
                        // checked after a body error, so both errors can appear.
                        result.Errors.Add($"Email Body validation error: {ex.Message}");
                    }
                }
                // Validate subject
                if (!string.IsNullOrEmpty(subjectContent))
                {
                    try
                    {
                        await TemplateEngine.RenderAsync(subjectContent, testContextDict, new Dictionary<string, object>());
                    }
                    catch (Exception ex) when (ex.Message.Contains("Parameter count mismatch", StringComparison.OrdinalIgnoreCase))
                    {
                        // This error typically occurs with handlebars templates using helpers that require additional parameters
                        // This could be expected during actual rendering, so we'll treat it as a warning rather than an error
                        Logger.LogWarning("Template subject uses Handlebars helpers that may require additional parameters during actual rendering: {Message}", ex.Message);
                        // Don't add this as a validation error - it might be valid during actual rendering
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"Subject validation error: {ex.Message}");
                    }
                }

                // Errors from the body and the subject are combined here. If there are none, the
                // template counts as valid, even when a parameter-count warning was logged.
                result.IsValid = !result.Errors.Any();

                Logger.LogDebug("Template validation completed successfully");
            }
            catch (Exception ex)
            {
                // Failures outside the per-part checks, such as building the sample context, end
                // up here.
                result.IsValid = false;
                result.Errors.Add($"Template validation error: {ex.Message}");
                Logger.LogWarning(ex, "Template validation failed");
            }

            return result;
        }

        /// <summary>
        /// Gets available fields for a template type
        /// </summary>
        public async Task<EmailTemplateMetadata> GetAvailableFieldsAsync(string templateType)
        {
            // A null or empty type returns an invalid result at once and never touches the cache.
            if (string.IsNullOrEmpty(templateType))
            {
                return new EmailTemplateMetadata
                {
                    TemplateType = templateType,
                    Fields = new List<EmailTemplateField>(),
                    IsValid = false,
                    ErrorMessage = "Template type is required"
                };
            }

            try
            {
                // For example, the type "Welcome" is stored under the key "FieldMetadata_Welcome".
                var cacheKey = FIELD_METADATA_CACHE_KEY_PREFIX + templateType;
                
                // On a hit, the cached metadata object is returned as is. Callers within the cache
                // window all receive that same instance.
                if (Cache.TryGetValue(cacheKey, out EmailTemplateMetadata? cachedMetadata))
                {
                    Logger.LogDebug("Field metadata retrieved from cache: {TemplateType}", templateType);
                    return cachedMetadata!;
                }

                // Field discovery is handed to the injected logic, and its list is used directly
                // as Fields.
                Logger.LogDebug("Generating field metadata for template type: {TemplateType}", templateType);
                
                // Generate available fields based on template type
                var fields = await EmailTemplateLogic.GetTemplateFieldsFromType(templateType);
                
                // Add some standard fields that are always available
                if (!fields.Any(f => f.Name == "SiteUrl"))
                {
                    // Added only if the logic did not already return a SiteUrl field. Its Example
                    // is the site URL at generation time, and that value stays cached with the
                    // rest of the metadata.
                    fields.Add(new EmailTemplateField
                    {
                        Name = "SiteUrl",
                        Type = "string",
                        Description = "Base URL of the site",
                        Category = "General",
                        Example = GetSiteUrl()
                    });
                }
                
                // Only successful results are cached. A failure in the catch below is returned but
                // not stored, so the next call tries again.
                var metadata = new EmailTemplateMetadata
                {
                    TemplateType = templateType,
                    Fields = fields,
                    IsValid = true
                };

                // Cache the metadata for 2 hours
                Cache.Set(cacheKey, metadata, TimeSpan.FromHours(2));
                
                Logger.LogDebug("Field metadata generated and cached for: {TemplateType}, Fields: {FieldCount}", templateType, fields.Count);

                return metadata;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error getting available fields for template type: {TemplateType}", templateType);
                return new EmailTemplateMetadata
                {
                    TemplateType = templateType,
                    Fields = new List<EmailTemplateField>(),
                    IsValid = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Gets sample data for preview purposes
        /// </summary>
        public virtual Task<Dictionary<string, object>> GetSampleDataAsync(string templateType)
        {
            // A null type becomes an empty string before lookup. A type that matches no view model
            // makes CreateTypedGenericContext throw, and that exception is not caught here.
            return Task.FromResult(CreateSampleTemplateContext(templateType ?? string.Empty));
        }

        protected Dictionary<string, object> CreateSampleTemplateContext(string templateType)
        {
            // The sample object is converted to dictionaries so the preview data has the same
            // nested shape as the context the engine renders.
            var typedContext = CreateTypedGenericContext(templateType);

            // Convert to Handlebars-friendly dictionary structure
            var context = ConvertToHandlebarsDictionary(typedContext);

            // Add SiteUrl to the template data
            context["SiteUrl"] = GetSiteUrl();

            return context;
        }

        protected Dictionary<string, object> ConvertToHandlebarsDictionary(object? source)
        {
            // Values are collected as nullable. The non-null return type is satisfied only by the
            // null-forgiving operator at the end.
            var result = new Dictionary<string, object?>();

            // All public properties are read. Each nested object gets its own recursive call.
            var properties = source!.GetType().GetProperties();

            foreach (var prop in properties)
            {
                if (prop.CanRead)
                {
                    var value = prop.GetValue(source);

                    // A null property is kept as an explicit null entry, so the key is still
                    // present.
                    if (value == null)
                    {
                        result[prop.Name] = null;
                        continue;
                    }

                    // Handle different types
                    if (IsSimpleType(prop.PropertyType))
                    {
                        // Primitive types - copy as-is
                        result[prop.Name] = value;
                    }
                    else if (value is System.Collections.IEnumerable enumerable && prop.PropertyType != typeof(string))
                    {
                        // Collections - convert each item
                        var list = new List<object?>();
                        // For example, a List<OrderLine> becomes a List<object?> holding one
                        // dictionary per line. A list of strings or numbers keeps its items
                        // unchanged, and null items stay null.
                        foreach (var item in enumerable)
                        {
                            if (item == null)
                            {
                                list.Add(null);
                            }
                            else if (IsSimpleType(item.GetType()))
                            {
                                list.Add(item);
                            }
                            else
                            {
                                // A non-simple item is converted recursively, just like a nested
                                // object property.
                                list.Add(ConvertToHandlebarsDictionary(item));
                            }
                        }
                        result[prop.Name] = list;
                    }
                    else if (prop.PropertyType.IsClass)
                    {
                        // Complex objects - convert to dictionary
                        result[prop.Name] = ConvertToHandlebarsDictionary(value);
                    }
                    else
                    {
                        // Value types and structs - copy as-is
                        result[prop.Name] = value;
                    }
                }
            }
            // Dictionaries built for nested objects are stored as values inside this one.
            return result!;
        }

        /// <summary>
        /// Checks against the same set of types as
        /// HandlebarsReflectionHelper.IsHandlebarsPrimitiveType. Nullable wrappers are unwrapped
        /// first, so int? counts as simple.
        /// </summary>
        protected static bool IsSimpleType(Type type)
        {
            var underlyingType = Nullable.GetUnderlyingType(type) ?? type;
            return underlyingType.IsPrimitive
                || underlyingType.IsEnum
                || underlyingType == typeof(string)
                || underlyingType == typeof(decimal)
                || underlyingType == typeof(DateTime)
                || underlyingType == typeof(DateTimeOffset)
                || underlyingType == typeof(TimeSpan)
                || underlyingType == typeof(Guid);
        }

        protected object CreateTypedGenericContext(string templateType)
        {
            // The attribute's Name is used as the template type if it is set. Otherwise the class
            // name is used with "ViewModel" removed, so OrderConfirmationViewModel matches
            // "OrderConfirmation".
            var templateTypes = TypeLoader.Instance.FindTypesWithAttribute<EmailViewModelAttribute>();

            // First throws InvalidOperationException if no class matches. The comparison is
            // ordinal and case-sensitive.
            var type = templateTypes.First(t =>
            {
                var attr = (EmailViewModelAttribute) t.Type.GetCustomAttributes(typeof(EmailViewModelAttribute), false).First();
                var templateName = !string.IsNullOrEmpty(attr.Name) ? attr.Name : t.Type.Name.Replace("ViewModel", "");
                return templateName == templateType;
            });


            // The class needs a public parameterless constructor, because Activator.CreateInstance
            // throws without one.
            var result = Activator.CreateInstance(type.Type)!;
            
            // The new instance is populated in place, and its values differ from one call to the
            // next where GUIDs or the current time are used.
            PopulateSampleData(result);
            
            return result;
        }



        protected void PopulateSampleData(object context)
        {
            var properties = context.GetType().GetProperties();
            
            foreach (var prop in properties)
            {
                if (prop.CanWrite && prop.GetIndexParameters().Length == 0)
                {
                    // Only List<T> properties get items. Other collection types fall through to
                    // GenerateSampleValue, which returns null for arrays and leaves them unset.
                    if (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var itemType = prop.PropertyType.GetGenericArguments()[0];
                        var listInstance = Activator.CreateInstance(prop.PropertyType);
                        
                        if (listInstance is IList list)
                        {
                            // Two items are generated with index 0 and 1. A List<int> gets [1, 2],
                            // and a List<string> gets "Sample Item 1" and "Sample Item 2". An item
                            // type with no generated value leaves the list empty.
                            for (int i = 0; i < 2; i++)
                            {
                                var sampleItem = GenerateSampleValue(itemType, i);
                                if (sampleItem != null)
                                {
                                    list.Add(sampleItem);
                                }
                            }
                        }
                        
                        prop.SetValue(context, listInstance);
                    }
                    else
                    {
                        // A top-level string property takes its own property name as its value,
                        // for example Title = "Title". A null sample value leaves the property
                        // unchanged.
                        var sampleValue = prop.PropertyType == typeof(string) ? prop.Name : GenerateSampleValue(prop.PropertyType, 0);
                        if (sampleValue != null)
                        {
                            prop.SetValue(context, sampleValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Index shifts the generated values so that list items differ. Types not handled below,
        /// such as TimeSpan or structs, give null.
        /// </summary>
        protected object? GenerateSampleValue(Type type, int index)
        {
            var underlyingType = Nullable.GetUnderlyingType(type) ?? type;

            if (underlyingType == typeof(string))
            {
                return $"Sample Item {index + 1}";
            }
            if (underlyingType == typeof(int))
            {
                return index + 1;
            }
            if (underlyingType == typeof(long))
            {
                return (long)(index + 1);
            }
            if (underlyingType == typeof(decimal))
            {
                // For example, index 1 gives 2 × 10.50 = 21.00.
                return (index + 1) * 10.50m;
            }
            if (underlyingType == typeof(double))
            {
                return (index + 1) * 10.50;
            }
            if (underlyingType == typeof(float))
            {
                return (index + 1) * 10.50f;
            }
            // Index 0 gives true and index 1 gives false, so the two list items differ.
            if (underlyingType == typeof(bool))
            {
                return index % 2 == 0;
            }
            if (underlyingType == typeof(DateTime))
            {
                return DateTime.UtcNow.AddDays(index);
            }
            if (underlyingType == typeof(DateTimeOffset))
            {
                return DateTimeOffset.UtcNow.AddDays(index);
            }
            if (underlyingType == typeof(Guid))
            {
                return Guid.NewGuid();
            }
            if (underlyingType.IsEnum)
            {
                var enumValues = Enum.GetValues(underlyingType);
                // Values cycle by index. With three members, index 4 picks the second value,
                // because 4 % 3 = 1.
                return enumValues.Length > 0 ? enumValues.GetValue(index % enumValues.Length) : null;
            }
            // A class type already being built further up is left null, so self-references stop.
            if (underlyingType.IsClass && !underlyingType.IsAbstract && !underlyingType.IsArray && _typesBeingSampled.Add(underlyingType))
            {
                // The instance is filled recursively through PopulateSampleData. If Order has a
                // property of type Order, that inner property is left null.
                var instance = Activator.CreateInstance(underlyingType);
                if (instance != null)
                {
                    PopulateSampleData(instance);
                }
                // Removed after population so that sibling properties or list items of the same
                // type are still built.
                _typesBeingSampled.Remove(underlyingType);
                return instance;
            }

            // Abstract classes, arrays, unhandled value types and types already on the current
            // path all give null.
            return null;
        }
    }
}
