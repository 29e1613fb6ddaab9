/*
 * Exposes email template management as a generic ASP.NET Core API controller that a concrete
 * subclass closes over a key type, an entity type and a view model type. Each public action checks
 * its input, calls a matching protected virtual Core method, and turns the outcome or any
 * exception into an HTTP result. The Core methods delegate to the injected IEmailTemplateLogic, so
 * a subclass can change domain behaviour without touching the HTTP mapping. Save validates content
 * first, then chooses create or update from the template's key, and rereads the stored template
 * through GetByIdCoreAsync before answering. Preview, Fields, SampleData and Validate report
 * failures as 400 bodies carrying the exception message, while the other actions answer 500 with
 * fixed text.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using Talrenia.EmailTemplate.Angular.Interfaces;
using Talrenia.EmailTemplate.Angular.Models;
using Talrenia.Common.Helpers;
using Talrenia.Common.Models;
using System.Collections.Generic;
using System.Linq;

namespace Talrenia.EmailTemplate.Angular.Controllers;

/// <summary>
/// Each action is reached by its method name under the subclass's controller name, so a subclass
/// named InvoiceTemplatesController serves Save at api/InvoiceTemplates/Save; TKey values travel in
/// the query string, not the path.
/// </summary>
[Route("api/[controller]/[action]")]
[ApiController]
public abstract class BaseEmailTemplateController<TKey, TEntity, TViewModel> : ControllerBase
    where TKey : struct, IEquatable<TKey>
    where TEntity : class, IEmailTemplate<TKey>, new()
    where TViewModel : EmailTemplateViewModel<TKey, TEntity>, new()
{
    /// <summary>
    /// Every Core method goes through this object for storage, rendering, field lookup and
    /// validation.
    /// </summary>
    protected readonly IEmailTemplateLogic<TKey> _templateLogic;
    /// <summary>
    /// Written only in the actions' general catch blocks; the not-found and validation exceptions
    /// that Save catches are answered without logging.
    /// </summary>
    protected readonly ILogger _logger;

    protected BaseEmailTemplateController(
        IEmailTemplateLogic<TKey> templateLogic,
        ILogger logger)
    {
        // Null dependencies fail at construction, so a missing registration shows up when the
        // controller is built rather than inside a request.
        _templateLogic = templateLogic ?? throw new ArgumentNullException(nameof(templateLogic));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Get all email templates
    /// </summary>
    [HttpGet]
    [ProducesResponseType(200)]
    [ProducesResponseType(500)]
    public virtual async Task<ActionResult<List<IEmailTemplate<TKey>>>> Get(CancellationToken cancellationToken)
    {
        try
        {
            // The whole list is materialized by GetCoreAsync; an empty store gives 200 with an
            // empty list.
            var result = await GetCoreAsync(cancellationToken);
            return Ok(result);
        }
        catch (Exception ex)
        {
            // Exception details go only to the log; the client receives a fixed message without
            // internals.
            _logger.LogError(ex, "Error retrieving email templates");
            return StatusCode(500, "An error occurred while retrieving email templates");
        }
    }

    /// <summary>
    /// Get a specific email template by ID
    /// </summary>
    [HttpGet]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(500)]
    public virtual async Task<ActionResult<TViewModel>> GetById(
        [FromQuery] TKey id,
        CancellationToken cancellationToken)
    {
        // With ApiController, invalid model state is normally answered with 400 before the body
        // runs, so this check matters where that automatic response is turned off; an id that
        // cannot convert to TKey, such as id=abc for an int key, is one such error.
        if (!ModelState.IsValid)
        {
            return BadRequest(new ValidationProblemDetails(ModelState));
        }

        try
        {
            var result = await GetByIdCoreAsync(id, cancellationToken);

            // A null view model from the Core method means no template has this key and is
            // reported as 404.
            if (result == null)
            {
                return NotFound();
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            // The key is logged as the structured property TemplateId.
            _logger.LogError(ex, "Error retrieving email template with ID {TemplateId}", id);
            return StatusCode(500, "An error occurred while retrieving the email template");
        }
    }

    /// <summary>
    /// Create a new email template instance
    /// </summary>
    [HttpGet]
    [ProducesResponseType(200)]
    [ProducesResponseType(500)]
    public virtual ActionResult<TViewModel> NewEmailTemplate()
    {
        try
        {
            // Nothing is stored here; the client gets a fresh template to fill in and later post
            // to Save.
            var result = NewEmailTemplateCore();
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating new email template");
            return StatusCode(500, "An error occurred while creating a new email template");
        }
    }

    /// <summary>
    /// Save an email template (create or update)
    /// </summary>
    [HttpPost]
    [ProducesResponseType(200)]
    [ProducesResponseType(201)]
    [ProducesResponseType(400, Type = typeof(ValidationProblemDetails))]
    [ProducesResponseType(404)]
    [ProducesResponseType(500)]
    public virtual async Task<ActionResult<TViewModel>> Save(
        [FromBody] TViewModel viewModel,
        CancellationToken cancellationToken)
    {
        // A missing body or a body without EmailTemplate gets a plain-text 400 before model state
        // is consulted, so the code below can dereference EmailTemplate.
        if (viewModel?.EmailTemplate == null)
        {
            return BadRequest("Invalid email template data");
        }

        if (!ModelState.IsValid)
        {
            return BadRequest(new ValidationProblemDetails(ModelState));
        }

        try
        {
            // Validate template content
            var validationResult = await _templateLogic.ValidateTemplateContent(
                viewModel.EmailTemplate.Subject,
                viewModel.EmailTemplate.EmailBody);

            // Each content error becomes its own model error under the key EmailTemplate, so the
            // client receives one ValidationProblemDetails listing them all, the same shape as the
            // TemplateValidationException path below.
            if (!validationResult.IsValid)
            {
                foreach (var error in validationResult.Errors)
                {
                    ModelState.AddModelError(nameof(viewModel.EmailTemplate), error);
                }
                return BadRequest(new ValidationProblemDetails(ModelState));
            }

            // Determine if this is a create or update operation
            bool isCreate = EqualityComparer<TKey>.Default.Equals(viewModel.EmailTemplate.IDEmailTemplate, default(TKey));

            // Save template
            var result = await SaveCoreAsync(viewModel, isCreate, cancellationToken);

            // isCreate holds when the key equals default(TKey): for an int key, ID 0 creates and
            // ID 42 updates; for a Guid key, Guid.Empty creates.
            if (isCreate)
            {
                // Answers 201 with a Location pointing at GetById and the key assigned by the
                // store, for example GetById?id=17, plus the reread view model as the body.
                return CreatedAtAction(nameof(GetById),
                    new { id = result.EmailTemplate.IDEmailTemplate },
                    result);
            }
            else
            {
                return Ok(result);
            }
        }
        catch (TemplateNotFoundException)
        {
            // Raised by SaveCoreAsync when the saved template cannot be read back.
            return NotFound();
        }
        catch (TemplateValidationException tvex)
        {
            // Errors, never null, are merged under the same EmailTemplate key as the content check
            // above, so both paths look alike to the client.
            foreach (var error in tvex.Errors)
            {
                ModelState.AddModelError(nameof(viewModel.EmailTemplate), error);
            }
            return BadRequest(new ValidationProblemDetails(ModelState));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving email template");
            return StatusCode(500, "An error occurred while saving the email template");
        }
    }

    /// <summary>
    /// Delete an email template
    /// </summary>
    [HttpDelete]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(500)]
    public virtual async Task<IActionResult> Delete(
        [FromQuery] TKey id,
        CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(new ValidationProblemDetails(ModelState));
        }

        try
        {
            var success = await DeleteCoreAsync(id, cancellationToken);

            // DeleteCoreAsync returning false is taken to mean the key was not found and answered
            // with 404.
            if (!success)
            {
                return NotFound();
            }

            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting email template with ID {TemplateId}", id);
            return StatusCode(500, "An error occurred while deleting the email template");
        }
    }

    /// <summary>
    /// Preview email template with sample data
    /// </summary>
    [HttpPost]
    [ProducesResponseType(200, Type = typeof(PreviewResult))]
    [ProducesResponseType(400, Type = typeof(PreviewResult))]
    public virtual async Task<ActionResult<PreviewResult>> Preview(
        [FromBody] PreviewRequest request,
        CancellationToken cancellationToken)
    {
        // A missing or unparsable body gives a plain-text 400 instead of a PreviewResult.
        if (request == null)
        {
            return BadRequest("Invalid preview request");
        }

        try
        {
            var result = await PreviewCoreAsync(request, cancellationToken);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error previewing email template");
            // Failures keep the PreviewResult shape with empty rendered text, IsValid false and
            // the exception message as the only error, so the editor can show it inline.
            return BadRequest(new PreviewResult
            {
                RenderedBody = string.Empty,
                RenderedSubject = string.Empty,
                IsValid = false,
                Errors = new List<string> { ex.Message }
            });
        }
    }

    /// <summary>
    /// Get available fields for a template type
    /// </summary>
    [HttpGet]
    [ProducesResponseType(200, Type = typeof(FieldsResult))]
    [ProducesResponseType(400, Type = typeof(FieldsResult))]
    public virtual async Task<ActionResult<FieldsResult>> Fields(
        [FromQuery] string templateType,
        CancellationToken cancellationToken)
    {
        // Null, empty or whitespace-only values such as "  " are rejected before the logic layer
        // is called.
        if (string.IsNullOrWhiteSpace(templateType))
        {
            return BadRequest("Template type is required");
        }

        try
        {
            var result = await FieldsCoreAsync(templateType, cancellationToken);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error extracting fields for template type {TemplateType}", templateType);
            // The error body echoes the requested type with an empty field list, matching the
            // success shape.
            return BadRequest(new FieldsResult
            {
                TemplateType = templateType,
                AvailableFields = new List<EmailTemplateField>(),
                IsValid = false,
                Errors = new List<string> { ex.Message }
            });
        }
    }

    /// <summary>
    /// Get sample data for a template type
    /// </summary>
    [HttpGet]
    [ProducesResponseType(200, Type = typeof(SampleDataResult))]
    [ProducesResponseType(400, Type = typeof(SampleDataResult))]
    public virtual async Task<ActionResult<SampleDataResult>> SampleData(
        [FromQuery] string templateType,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(templateType))
        {
            return BadRequest("Template type is required");
        }

        try
        {
            var result = await SampleDataCoreAsync(templateType, cancellationToken);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating sample data for template type {TemplateType}", templateType);
            // Same pattern as Fields: the requested type is echoed with an empty sample dictionary
            // and the exception message.
            return BadRequest(new SampleDataResult
            {
                TemplateType = templateType,
                SampleData = new Dictionary<string, object>(),
                IsValid = false,
                Errors = new List<string> { ex.Message }
            });
        }
    }

    /// <summary>
    /// Get all available template types
    /// </summary>
    [HttpGet]
    [ProducesResponseType(200, Type = typeof(List<string>))]
    [ProducesResponseType(500)]
    public virtual async Task<ActionResult<List<string>>> Types(
        CancellationToken cancellationToken)
    {
        try
        {
            // The list comes straight from the logic layer; failures map to 500 like Get.
            var result = await TypesCoreAsync(cancellationToken);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving email template types");
            return StatusCode(500, "An error occurred while retrieving template types");
        }
    }

    /// <summary>
    /// Validate email template syntax
    /// </summary>
    [HttpPost]
    [ProducesResponseType(200, Type = typeof(ValidationResult))]
    [ProducesResponseType(400)]
    public virtual async Task<ActionResult<ValidationResult>> Validate(
        [FromBody] ValidateRequest request,
        CancellationToken cancellationToken)
    {
        if (request == null)
        {
            return BadRequest("Invalid validation request");
        }

        try
        {
            var result = await ValidateCoreAsync(request, cancellationToken);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating email template");
            // Unlike Save, a failing validation call yields a 400 carrying a ValidationResult, not
            // a ValidationProblemDetails.
            return BadRequest(new ValidationResult
            {
                IsValid = false,
                Errors = new List<string> { ex.Message }
            });
        }
    }

    #region Core Methods - Override in derived classes for domain customization

    /// <summary>
    /// Core implementation to get all email templates
    /// </summary>
    protected virtual async Task<List<IEmailTemplate<TKey>>> GetCoreAsync(CancellationToken cancellationToken)
    {
        // The query is materialized on a pool thread; Task.Run only uses the token to skip work
        // not yet started, so ToList itself runs to completion once begun.
        var result = await Task.Run(() => _templateLogic.GetEmailTemplates().ToList(), cancellationToken);
        return result;
    }

    /// <summary>
    /// Core implementation to get a specific email template by ID
    /// </summary>
    protected virtual async Task<TViewModel?> GetByIdCoreAsync(TKey id, CancellationToken cancellationToken)
    {
        // Both generic arguments are passed so the logic layer builds the subclass's concrete view
        // model around its concrete entity.
        var result = await _templateLogic.GetEmailTemplate<TViewModel, TEntity>(id, cancellationToken);
        return result;
    }

    /// <summary>
    /// Core implementation to create a new email template instance
    /// </summary>
    protected virtual TViewModel NewEmailTemplateCore()
    {
        // The logic-created template supplies the initial values, which are copied onto the
        // EmailTemplate object held by the newly built view model.
        var result = new TViewModel();
        var newTemplate = _templateLogic.NewEmailTemplate();
        Reflection.ReflectionCopy(newTemplate, result.EmailTemplate);
        return result;
    }

    /// <summary>
    /// Core implementation to save an email template (create or update)
    /// </summary>
    protected virtual async Task<TViewModel> SaveCoreAsync(TViewModel viewModel, bool isCreate, CancellationToken cancellationToken)
    {
        IEmailTemplate<TKey> savedTemplate;

        // The isCreate flag computed by Save picks between adding and updating; each call returns
        // the stored template, whose key drives the reread below.
        if (isCreate)
        {
            // Create new template
            savedTemplate = await _templateLogic.AddEmailTemplate(viewModel.EmailTemplate);
        }
        else
        {
            // Update existing template
            savedTemplate = await _templateLogic.SaveEmailTemplate(viewModel.EmailTemplate);
        }

        // Return the full view model for the saved template
        var result = await GetByIdCoreAsync(savedTemplate.IDEmailTemplate, cancellationToken);
        // The reread uses the key returned by the store, so after a create the response and the
        // Location header carry the newly assigned key; a failed reread becomes 404 in Save.
        if (result == null)
        {
            throw new TemplateNotFoundException($"Template with ID {savedTemplate.IDEmailTemplate} not found after save");
        }

        return result;
    }

    /// <summary>
    /// Core implementation to delete an email template
    /// </summary>
    protected virtual async Task<bool> DeleteCoreAsync(TKey id, CancellationToken cancellationToken)
    {
        // The boolean from the logic layer passes through unchanged; Delete maps false to 404.
        var result = await _templateLogic.DeleteEmailTemplate(id);
        return result;
    }

    /// <summary>
    /// Core implementation to preview an email template
    /// </summary>
    protected virtual async Task<PreviewResult> PreviewCoreAsync(PreviewRequest request, CancellationToken cancellationToken)
    {
        // Create a temporary template for preview
        var template = _templateLogic.NewEmailTemplate();
        // Missing parts default to empty text and the type to "Generic", so rendering always
        // receives non-null strings.
        template.EmailBody = request.EmailBody ?? string.Empty;
        template.Subject = request.Subject ?? string.Empty;
        template.EmailTemplateType = request.TemplateType ?? "Generic";

        // With no sample data supplied, placeholders are rendered against an empty dictionary.
        var sampleData = request.SampleData ?? new Dictionary<string, object>();
        var renderResult = await _templateLogic.PreviewEmailTemplate(template, sampleData);

        // On success Errors is empty; on failure it holds exactly one entry, the render message or
        // "Unknown error" when that message is null.
        return new PreviewResult
        {
            RenderedBody = renderResult.RenderedBody,
            RenderedSubject = renderResult.RenderedSubject,
            IsValid = renderResult.IsSuccess,
            Errors = renderResult.IsSuccess ? new List<string>() : new List<string> { renderResult.ErrorMessage ?? "Unknown error" }
        };
    }

    /// <summary>
    /// Core implementation to get template fields
    /// </summary>
    protected virtual async Task<FieldsResult> FieldsCoreAsync(string templateType, CancellationToken cancellationToken)
    {
        // IsValid is always true here; failures arrive as exceptions, which Fields turns into a
        // 400 body.
        var fields = await _templateLogic.GetTemplateFieldsFromType(templateType);

        return new FieldsResult
        {
            TemplateType = templateType,
            AvailableFields = fields,
            IsValid = true,
            Errors = new List<string>()
        };
    }

    /// <summary>
    /// Core implementation to get sample data
    /// </summary>
    protected virtual async Task<SampleDataResult> SampleDataCoreAsync(string templateType, CancellationToken cancellationToken)
    {
        // As with FieldsCoreAsync, success is always marked valid and errors reach SampleData as
        // exceptions.
        var sampleData = await _templateLogic.GetSampleDataForType(templateType);

        return new SampleDataResult
        {
            TemplateType = templateType,
            SampleData = sampleData,
            IsValid = true,
            Errors = new List<string>()
        };
    }

    /// <summary>
    /// Core implementation to get template types
    /// </summary>
    protected virtual async Task<List<string>> TypesCoreAsync(CancellationToken cancellationToken)
    {
        var result = await _templateLogic.GetEmailTemplateTypes();
        return result;
    }

    /// <summary>
    /// Core implementation to validate template
    /// </summary>
    protected virtual async Task<ValidationResult> ValidateCoreAsync(ValidateRequest request, CancellationToken cancellationToken)
    {
        // Only Subject and EmailBody are checked; the result's IsValid and Errors are carried over
        // as they are.
        var validationResult = await _templateLogic.ValidateTemplateContent(request.Subject, request.EmailBody);
        return new ValidationResult
        {
            IsValid = validationResult.IsValid,
            Errors = validationResult.Errors
        };
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Matches the field's type name case-insensitively, so "Int32" gives 123 and "Boolean" gives
    /// true; string and unknown types use Example or a placeholder, e.g. Name "OrderId", Type
    /// "guid", no Example gives "Sample OrderId"; date values are read from the local clock when
    /// called.
    /// </summary>
    protected virtual object GetSampleValueForField(EmailTemplateField field)
    {
        return field.Type.ToLower() switch
        {
            "string" => field.Example ?? $"Sample {field.Name}",
            "int" or "int32" => 123,
            "int64" => 123L,
            "decimal" => 123.45m,
            "double" => 123.45,
            "float" => 123.45f,
            "bool" or "boolean" => true,
            "datetime" => DateTime.Now,
            "date" => DateTime.Now.Date,
            _ => field.Example ?? $"Sample {field.Name}"
        };
    }

    #endregion
}

// Base request/response models for all domains
public class TemplateNotFoundException : Exception
{
    /// <summary>
    /// Carries only a message; Save answers it with a bare 404.
    /// </summary>
    public TemplateNotFoundException(string message) : base(message) { }
}

public class TemplateValidationException : Exception
{
    /// <summary>
    /// Never null, so catch blocks can enumerate it without a check.
    /// </summary>
    public List<string> Errors { get; }

    public TemplateValidationException(string message, List<string> errors) : base(message)
    {
        // A null list is replaced with an empty one, keeping Errors non-null.
        Errors = errors ?? new List<string>();
    }

    public TemplateValidationException(List<string> errors) : base("Template validation failed")
    {
        Errors = errors ?? new List<string>();
    }
}

/// <summary>
/// Every member is optional; PreviewCoreAsync substitutes empty text, "Generic" and an empty
/// dictionary for missing values.
/// </summary>
public class PreviewRequest
{
    public string? TemplateType { get; set; }
    public string? Subject { get; set; }
    public string? EmailBody { get; set; }
    public Dictionary<string, object>? SampleData { get; set; }
}

public class ValidateRequest
{
    public string? TemplateType { get; set; }
    /// <summary>
    /// Defaults to empty so an omitted JSON property arrives as "" rather than null.
    /// </summary>
    public string Subject { get; set; } = string.Empty;
    public string EmailBody { get; set; } = string.Empty;
}
