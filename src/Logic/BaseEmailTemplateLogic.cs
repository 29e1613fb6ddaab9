/*
 * Stores, loads and deletes email template records through an EF Core context, and renders,
 * validates and describes them through an injected template renderer. Every lookup by id filters
 * on IDEmailTemplate and takes the first match or null, and a missing record is reported as false,
 * default, an empty list or a failed result object rather than an exception. Template types are
 * strings mapped to view-model classes that carry [EmailViewModel], found once per instance by
 * scanning loaded assemblies, and both the field listing and the sample-data builder start from
 * that mapping. Sample data is made by filling a new view-model instance with placeholder values,
 * recursing into nested objects, and then flattening it into nested dictionaries and lists for
 * Handlebars.
 */
using System.Linq;
using Talrenia.Common;
using Talrenia.EmailNote.Data;
using Talrenia.Common.Helpers;
using Talrenia.Common.Validation;
using Talrenia.Common.Models;
using Microsoft.EntityFrameworkCore;
using Talrenia.EmailTemplate.Angular.Interfaces;
using Talrenia.EmailTemplate.Angular.Models;
using Talrenia.EmailTemplate.Angular.Helpers;
using Talrenia.EmailNote.Helpers;
using System.Reflection;

namespace Talrenia.EmailTemplate.Angular.Logic;

/// <summary>
/// TKey must be a value type with IEquatable&lt;TKey&gt; so that each query can compare
/// IDEmailTemplate with the requested id through Equals.
/// </summary>
public class BaseEmailTemplateLogic<TKey>(
    IEmailNoteDbContext<TKey> db,
    ITemplateRenderer templateRenderer)
    : IEmailTemplateLogic<TKey>
    where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Built when each instance is constructed, so only assemblies already loaded at that moment
    /// contribute types, and every new instance repeats the full scan.
    /// </summary>
    private readonly Dictionary<string, Type> _templateTypeMapping = DiscoverEmailViewModels();
    /// <summary>
    /// Holds the types whose sample instances are being built right now in GenerateSampleValue; a
    /// type is added before its properties are filled and removed afterwards, which breaks
    /// self-referencing type graphs.
    /// </summary>
    private readonly HashSet<Type> _typesBeingSampled = new();

    public virtual async Task<IEmailTemplate<TKey>> AddEmailTemplate(IEmailTemplate<TKey> vm)
    {
        // The entity comes from the context's New and is filled from vm, so the returned object is
        // the tracked entity, not vm itself.
        var entity = db.EmailTemplate.New();
        Reflection.ReflectionCopy(vm, entity);

        db.EmailTemplate.Add(entity);

        await db.SaveChangesAsync();

        return entity;
    }

    public virtual async Task<bool> DeleteEmailTemplate(TKey id)
    {
        // When no row matches, false is returned and nothing is removed or saved.
        var entity = await db.EmailTemplate.Where(t => t.IDEmailTemplate.Equals(id)).FirstOrDefaultAsync();

        if (entity == null)
            return false;

        db.EmailTemplate.Remove(entity);

        await db.SaveChangesAsync();

        return true;
    }

    public virtual IQueryable<IEmailTemplate<TKey>> GetEmailTemplates()
    {
        return db.EmailTemplate.AsQueryable();
    }

    public virtual async Task<TEmailTemplateViewModel> GetEmailTemplate<TEmailTemplateViewModel, TTemplate>(TKey id, CancellationToken cancellationToken = default)
        where TEmailTemplateViewModel : EmailTemplateViewModel<TKey, TTemplate>, new()
        where TTemplate : class, IEmailTemplate<TKey>, new()
    {
        // The cancellation token reaches only this query; the later copy runs without it.
        var entity = await db.EmailTemplate.Where(t => t.IDEmailTemplate.Equals(id)).FirstOrDefaultAsync(cancellationToken);

        if (entity == null)
            return default;

        var result = new TEmailTemplateViewModel();
        var content = new TTemplate();
        // The caller gets a new TTemplate filled from the entity instead of the object the context
        // returned.
        Reflection.ReflectionCopy(entity, content);
        result.EmailTemplate = content;

        return result;
    }

    public virtual IEmailTemplate<TKey> NewEmailTemplate()
    {
        return db.EmailTemplate.New();
    }

    public virtual async Task<IEmailTemplate<TKey>> SaveEmailTemplate(IEmailTemplate<TKey> vm)
    {
        // Works as an upsert: a vm whose id matches a row is copied onto that tracked entity and
        // saved, while a vm whose id matches nothing, such as a default key, goes through
        // AddEmailTemplate and becomes a new row.
        var entity = await db.EmailTemplate.Where(t => t.IDEmailTemplate.Equals(vm.IDEmailTemplate)).FirstOrDefaultAsync();

        if (entity != null)
        {
            Reflection.ReflectionCopy(vm, entity);

            await db.SaveChangesAsync();

            return entity;
        }
        else
        {
            return await AddEmailTemplate(vm);
        }
    }

    public virtual async Task<TemplateRenderResult> RenderEmailTemplate(TKey id, object data, CancellationToken cancellationToken = default)
    {
        var template = await db.EmailTemplate.Where(t => t.IDEmailTemplate.Equals(id)).FirstOrDefaultAsync(cancellationToken);

        if (template == null)
            return new TemplateRenderResult { IsSuccess = false, ErrorMessage = $"Template with ID {id} not found" };

        // Rendering errors surface through PreviewEmailTemplate as a failed result, so this method
        // returns a result object for a missing id and for a bad template alike.
        return await PreviewEmailTemplate(template, data);
    }

    public virtual async Task<TemplateRenderResult> PreviewEmailTemplate(IEmailTemplate<TKey> template, object data)
    {
        try
        {
            // A null Subject or EmailBody is rendered as an empty string; the subject is rendered
            // first, and an exception from either call discards both, leaving only the exception
            // message in ErrorMessage.
            var renderedSubject = await templateRenderer.RenderAsync(template.Subject ?? "", data);
            var renderedBody = await templateRenderer.RenderAsync(template.EmailBody ?? "", data);

            return new TemplateRenderResult
            {
                IsSuccess = true,
                RenderedSubject = renderedSubject,
                RenderedBody = renderedBody
            };
        }
        catch (Exception ex)
        {
            return new TemplateRenderResult
            {
                IsSuccess = false,
                ErrorMessage = ex.Message
            };
        }
    }

    public virtual async Task<List<EmailTemplateField>> GetTemplateFields(TKey id)
    {
        var template = await db.EmailTemplate.Where(t => t.IDEmailTemplate.Equals(id)).FirstOrDefaultAsync();

        // A missing template or one with no type name yields an empty list, not an error.
        if (template == null || string.IsNullOrEmpty(template.EmailTemplateType))
            return [];

        // Extract fields from Handlebars template using reflection
        return await GetTemplateFieldsFromType(template.EmailTemplateType);
    }

    public virtual async Task<List<EmailTemplateField>> GetTemplateFieldsFromType(string templateType)
    {
        var fields = new List<EmailTemplateField>();

        // Use dictionary lookup instead of Type.GetType() for cross-project types
        if (_templateTypeMapping.TryGetValue(templateType, out var viewModelType))
        {
            // Activator.CreateInstance needs a public parameterless constructor on the view model
            // and throws if there is none; a type name that is not in the mapping skips this block
            // and returns an empty list.
            var instance = Activator.CreateInstance(viewModelType);
            if (instance != null)
            {
                var handlebarsFields = HandlebarsReflectionHelper.ExtractHandlebarsFields(instance);

                // Fields are ordered by Category and then Name, and every field is marked as not
                // required whatever the view model declares.
                foreach (var field in handlebarsFields.OrderBy(f => f.Value.Category).ThenBy(f => f.Value.Name))
                {
                    fields.Add(new EmailTemplateField
                    {
                        Name = field.Value.Name,
                        Type = field.Value.Type,
                        Description = field.Value.GetDescription(),
                        Category = field.Value.Category,
                        Example = field.Value.GetExample(),
                        IsRequired = false,
                        ParentCollection = field.Value.ParentCollection,
                        ItemTypeName = field.Value.ItemTypeName
                    });
                }
            }
        }

        // All the work above is synchronous; Task.FromResult only wraps the list to fit the async
        // signature.
        return await Task.FromResult(fields);
    }

    public virtual async Task<EmailTemplateMetadata> GetTemplateMetadata(TKey id)
    {
        var template = await db.EmailTemplate.Where(t => t.IDEmailTemplate.Equals(id)).FirstOrDefaultAsync();

        if (template == null)
        {
            return new EmailTemplateMetadata
            {
                IsValid = false,
                ErrorMessage = $"Template with ID {id} not found"
            };
        }

        // GetTemplateFields loads the same template again by id, so the record is queried twice.
        var fields = await GetTemplateFields(id);

        return new EmailTemplateMetadata
        {
            TemplateType = template.EmailTemplateType ?? "Unknown",
            Fields = fields,
            IsValid = true
        };
    }

    public virtual ModelStateTracker ValidateEmailTemplate(IEmailTemplate<TKey> emailTemplate)
    {
        // Required checks run first, then syntax checks only on non-blank values, so a blank
        // Subject or EmailBody gets just the "required" error, while a filled one can get only a
        // syntax error; Title is never syntax-checked.
        var modelState = new ModelStateTracker();

        if (string.IsNullOrWhiteSpace(emailTemplate.Title))
        {
            modelState.AddModelError("Title", "Title is required");
        }

        if (string.IsNullOrWhiteSpace(emailTemplate.Subject))
        {
            modelState.AddModelError("Subject", "Subject is required");
        }

        if (string.IsNullOrWhiteSpace(emailTemplate.EmailBody))
        {
            modelState.AddModelError("EmailBody", "Email body is required");
        }

        // Validate template syntax
        if (!string.IsNullOrWhiteSpace(emailTemplate.Subject) && !templateRenderer.ValidateTemplate(emailTemplate.Subject, out var subjectError))
        {
            modelState.AddModelError("Subject", $"Invalid template syntax: {subjectError}");
        }

        if (!string.IsNullOrWhiteSpace(emailTemplate.EmailBody) && !templateRenderer.ValidateTemplate(emailTemplate.EmailBody, out var bodyError))
        {
            modelState.AddModelError("EmailBody", $"Invalid template syntax: {bodyError}");
        }

        return modelState;
    }

    public virtual async Task<EmailTemplateValidationResult> ValidateTemplateContent(string? subject, string? body)
    {
        // Unlike ValidateEmailTemplate, null or blank input counts as valid here; only non-blank
        // text is handed to the renderer, and each error is prefixed with "Subject: " or "Body: ".
        var result = new EmailTemplateValidationResult { IsValid = true };

        // Validate subject
        if (!string.IsNullOrWhiteSpace(subject))
        {
            if (!templateRenderer.ValidateTemplate(subject, out var subjectError))
            {
                result.IsValid = false;
                result.Errors.Add($"Subject: {subjectError}");
            }
        }

        // Validate body
        if (!string.IsNullOrWhiteSpace(body))
        {
            if (!templateRenderer.ValidateTemplate(body, out var bodyError))
            {
                result.IsValid = false;
                result.Errors.Add($"Body: {bodyError}");
            }
        }

        return await Task.FromResult(result);
    }

    /// <summary>
    /// Discovers all EmailTemplateViewModel types marked with the [EmailViewModel] attribute
    /// Scans all loaded assemblies for attributed types
    /// </summary>
    /// <returns>Dictionary mapping template type names to their Type objects</returns>
    private static Dictionary<string, Type> DiscoverEmailViewModels()
    {
        var mapping = new Dictionary<string, Type>();

        try
        {
            // Get all assemblies currently loaded in the application
            var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && !a.FullName.StartsWith("System") && !a.FullName.StartsWith("Microsoft"));

            foreach (var assembly in assemblies)
            {
                try
                {
                    // Find all types decorated with [EmailViewModel] attribute
                    var viewModelTypes = assembly.GetTypes()
                        .Where(t => !t.IsGenericType && !t.IsGenericTypeDefinition && // Exclude generic types
                                    t.GetCustomAttributes(typeof(EmailViewModelAttribute), inherit: false).Any())
                        .ToList();

                    foreach (var type in viewModelTypes)
                    {
                        var attr = (EmailViewModelAttribute)type.GetCustomAttributes(typeof(EmailViewModelAttribute), false).First();

                        // Use attribute Name or strip "ViewModel" from type name
                        var templateTypeName = !string.IsNullOrEmpty(attr.Name)
                            ? attr.Name
                            : type.Name.Replace("ViewModel", "");

                        // Skip if type name contains backtick (generic type indicator like List`1)
                        if (templateTypeName.Contains('`'))
                        {
                            continue;
                        }

                        // A name already in the mapping is overwritten, so when two types resolve
                        // to the same name the one scanned last wins, with no warning.
                        mapping[templateTypeName] = type;
                    }
                }
                catch
                {
                    // Skip assemblies that can't be scanned
                    continue;
                }
            }
        }
        catch
        {
            // If auto-discovery fails, return empty dictionary
        }

        // Assemblies that throw while their types are read, for example with a
        // ReflectionTypeLoadException from GetTypes, are skipped whole, and a failure in the outer
        // enumeration leaves whatever was mapped up to that point.
        return mapping;
    }

    /// <summary>
    /// Gets available email template types by scanning loaded assemblies
    /// </summary>
    public virtual async Task<List<string>> GetEmailTemplateTypes()
    {
        // Names come back sorted with the default string comparer, which is culture-sensitive.
        var templateTypes = _templateTypeMapping.Keys.OrderBy(k => k).ToList();
        return await Task.FromResult(templateTypes);
    }

    /// <summary>
    /// Gets realistic sample data for a specific template type
    /// Creates populated instances with sample values for preview
    /// </summary>
    public virtual Task<Dictionary<string, object>> GetSampleDataForType(string templateType)
    {
        // Use dictionary lookup instead of Type.GetType() for cross-project types
        if (!_templateTypeMapping.TryGetValue(templateType, out var viewModelType))
        {
            // If type doesn't exist, return empty dictionary
            return Task.FromResult(new Dictionary<string, object>());
        }

        // Create an instance of the ViewModel
        var instance = Activator.CreateInstance(viewModelType);
        // An unknown type name or a null instance both yield an empty dictionary instead of an
        // error.
        if (instance == null)
        {
            return Task.FromResult(new Dictionary<string, object>());
        }

        // Populate the instance with realistic sample data
        PopulateSampleData(instance);

        // Convert to Handlebars-compatible dictionary
        var sampleData = ConvertToHandlebarsDictionary(instance);
        // The null-forgiving operator only silences the nullable-annotation mismatch; values
        // inside the dictionary can still be null.
        return Task.FromResult(sampleData!);
    }

    /// <summary>
    /// Populates an object with realistic sample data for preview purposes
    /// </summary>
    protected virtual void PopulateSampleData(object context)
    {
        var properties = context.GetType().GetProperties();

        foreach (var prop in properties)
        {
            // Read-only properties and indexers are left as they are, because SetValue cannot be
            // used on them in this form.
            if (!prop.CanWrite || prop.GetIndexParameters().Length > 0)
                continue;

            // For string properties, set the property name as the value
            // This allows the client to find and replace properties by their exact field path
            if (prop.PropertyType == typeof(string))
            {
                // A property named CustomerName gets the value "CustomerName", and this applies to
                // nested objects as well, since they are filled through this method; only string
                // items inside a list get "Sample Item n".
                prop.SetValue(context, prop.Name);
                continue;
            }

            // Check if it's a collection type (List<T>)
            if (prop.PropertyType.IsGenericType &&
                prop.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
            {
                var itemType = prop.PropertyType.GetGenericArguments()[0];

                // Create a list with 2 sample items
                var listInstance = Activator.CreateInstance(prop.PropertyType);
                var list = listInstance as System.Collections.IList;

                if (list != null)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        // Items of unsupported types, or of a type already being built further up,
                        // come back null and are skipped, so the list can end up with fewer than
                        // two items or none.
                        var sampleItem = GenerateSampleValue(itemType, i);
                        if (sampleItem != null)
                        {
                            list.Add(sampleItem);
                        }
                    }
                }

                // The new list replaces any list the constructor created, even when it ended up
                // empty.
                prop.SetValue(context, listInstance);
                continue;
            }

            // Generate sample value for the property
            var sampleValue = GenerateSampleValue(prop.PropertyType, 0);
            // A null sample leaves the property at the value it already had.
            if (sampleValue != null)
            {
                prop.SetValue(context, sampleValue);
            }
        }
    }

    /// <summary>
    /// Generates a realistic sample value based on the property type
    /// </summary>
    protected virtual object? GenerateSampleValue(Type type, int index)
    {
        // Handle nullable types
        var underlyingType = Nullable.GetUnderlyingType(type) ?? type;

        // Strings
        if (underlyingType == typeof(string))
        {
            return $"Sample Item {index + 1}";
        }

        // Numeric types
        if (underlyingType == typeof(int))
        {
            // The numbers follow the index: index 0 gives 1, 10.50m, 10.5 and true, and index 1
            // gives 2, 21.00m, 21.0 and false.
            return index + 1;
        }

        if (underlyingType == typeof(long))
        {
            return (long)(index + 1);
        }

        if (underlyingType == typeof(decimal))
        {
            return (index + 1) * 10.50m;
        }

        if (underlyingType == typeof(double))
        {
            return (index + 1) * 10.5;
        }

        if (underlyingType == typeof(float))
        {
            return (index + 1) * 10.5f;
        }

        // Boolean
        if (underlyingType == typeof(bool))
        {
            return index % 2 == 0;
        }

        // DateTime
        if (underlyingType == typeof(DateTime))
        {
            // Dates depend on the current UTC time, and each Guid is new, so these values change
            // on every call.
            return DateTime.UtcNow.AddDays(index);
        }

        if (underlyingType == typeof(DateTimeOffset))
        {
            return DateTimeOffset.UtcNow.AddDays(index);
        }

        // Guid
        if (underlyingType == typeof(Guid))
        {
            return Guid.NewGuid();
        }

        // Enum types
        if (underlyingType.IsEnum)
        {
            var enumValues = Enum.GetValues(underlyingType);
            if (enumValues.Length > 0)
            {
                // The index wraps around the enum's values, so with a single-member enum both list
                // items get that one member.
                return enumValues.GetValue(index % enumValues.Length);
            }
            return null;
        }

        // Complex types (nested objects); a type already being built further up is left null
        if (underlyingType.IsClass && !underlyingType.IsAbstract && !underlyingType.IsArray && _typesBeingSampled.Add(underlyingType))
        {
            // Here too a public parameterless constructor is required; without one
            // Activator.CreateInstance throws.
            var nestedInstance = Activator.CreateInstance(underlyingType);
            if (nestedInstance != null)
            {
                PopulateSampleData(nestedInstance);
            }
            // Removing the type once its instance is done lets sibling properties and list items
            // of the same type each be built.
            _typesBeingSampled.Remove(underlyingType);
            return nestedInstance;
        }

        // For other types, return null
        return null;
    }

    /// <summary>
    /// Converts an object to a dictionary that Handlebars can process
    /// Handles nested objects, collections, and complex types
    /// </summary>
    protected virtual Dictionary<string, object?> ConvertToHandlebarsDictionary(object source)
    {
        // The object graph is walked as it is, with no cycle tracking, so the source must not
        // contain reference cycles.
        var dictionary = new Dictionary<string, object?>();
        var properties = source.GetType().GetProperties();

        foreach (var prop in properties)
        {
            if (!prop.CanRead)
                continue;

            var value = prop.GetValue(source);

            if (value == null)
            {
                // Null values are stored under their name, so every readable property appears as a
                // key.
                dictionary[prop.Name] = null;
                continue;
            }

            // Handle primitive types and strings directly
            if (IsSimpleType(prop.PropertyType))
            {
                dictionary[prop.Name] = value;
                continue;
            }

            // Handle collections
            if (value is System.Collections.IEnumerable enumerable && prop.PropertyType != typeof(string))
            {
                // Any non-string enumerable becomes a List<object?>; for a dictionary value each
                // KeyValuePair is a struct that is not simple, so it turns into a nested
                // dictionary with Key and Value entries.
                var list = new List<object?>();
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
                        // Convert complex objects in collection to dictionary
                        list.Add(ConvertToHandlebarsDictionary(item));
                    }
                }
                dictionary[prop.Name] = list;
                continue;
            }

            // Handle complex nested objects
            if (prop.PropertyType.IsClass)
            {
                dictionary[prop.Name] = ConvertToHandlebarsDictionary(value);
                continue;
            }

            // Fallback: use the value as-is
            dictionary[prop.Name] = value;
        }

        return dictionary;
    }

    /// <summary>
    /// Determines if a type is a simple/primitive type that can be directly handled by Handlebars
    /// </summary>
    protected static bool IsSimpleType(Type type)
    {
        var underlyingType = Nullable.GetUnderlyingType(type) ?? type;

        // IsPrimitive covers the built-in numeric types, bool and char, and nullable wrappers are
        // unwrapped first, so int? is simple as well.
        return underlyingType.IsPrimitive
            || underlyingType.IsEnum
            || underlyingType == typeof(string)
            || underlyingType == typeof(decimal)
            || underlyingType == typeof(DateTime)
            || underlyingType == typeof(DateTimeOffset)
            || underlyingType == typeof(TimeSpan)
            || underlyingType == typeof(Guid);
    }
}
