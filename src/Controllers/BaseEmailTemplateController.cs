/*
 * Exposes email template management as a generic Web API base that derived controllers close over
 * a key, entity and view model type. Each public action checks its input, calls a protected
 * virtual Core method that delegates to the shared IEmailTemplateLogic service, and maps the
 * result or exception to a status: 404 for a missing template, 400 for bad input or content
 * errors, and 500 for other failures in the CRUD and type-list actions. Save checks subject and
 * body first, treats a default key as a create, then reloads the stored template through
 * GetByIdCoreAsync, so overriding that method also changes Save's response.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talrenia.Common.Models;
using Talrenia.EmailTemplate.Angular.Interfaces;
using Talrenia.EmailTemplate.Angular.Models;

namespace Talrenia.EmailTemplate.Angular.Controllers
{
    /// <summary>
    /// Base controller for email template management operations
    /// </summary>
    /// <typeparam name="TKey">The type of the template's primary key</typeparam>
    /// <typeparam name="TEntity">The email template entity type</typeparam>
    /// <typeparam name="TViewModel">The view model type for the template</typeparam>
    [Route("api/[controller]/[action]")]
    [ApiController]
    public abstract class BaseEmailTemplateController<TKey, TEntity, TViewModel> : ControllerBase
        where TKey : struct, IEquatable<TKey>
        where TEntity : class, IEmailTemplate<TKey>, new()
        where TViewModel : EmailTemplateViewModel<TKey, TEntity>, new()
    {
        /// <summary>
        /// Every action reaches storage, rendering and validation only through this service; it is
        /// set once in the constructor and never reassigned.
        /// </summary>
        protected readonly IEmailTemplateLogic<TKey> _templateLogic;
        /// <summary>
        /// Shared by all actions; errors are logged only on the paths that return 500, or a 400
        /// built from a caught exception, and not on Save's 404 and 400 exception branches.
        /// </summary>
        protected readonly ILogger _logger;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="BaseEmailTemplateController{TKey, TEntity, TViewModel}"/> class
        /// </summary>
        /// <param name="templateLogic">The email template logic service</param>
        /// <param name="logger">The logger instance</param>
        protected BaseEmailTemplateController(
            IEmailTemplateLogic<TKey> templateLogic,
            ILogger logger)
        {
            // A null argument fails construction at once, so the actions use both fields without
            // null checks.
            _templateLogic = templateLogic ?? throw new ArgumentNullException(nameof(templateLogic));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #region CRUD Operations

        /// <summary>
        /// Gets all email templates
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>A list of all email templates</returns>
        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        public virtual async Task<ActionResult<List<IEmailTemplate<TKey>>>> Get(CancellationToken cancellationToken)
        {
            // Any exception from GetCoreAsync, including one caused by the cancellation token,
            // ends as a logged 500 with a fixed message; the exception text is not sent to the
            // client.
            try
            {
                var templates = await GetCoreAsync(cancellationToken);
                return Ok(templates);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving email templates");
                return StatusCode(500, "An error occurred while retrieving email templates");
            }
        }
        
        /// <summary>
        /// Gets a specific email template by ID
        /// </summary>
        /// <param name="id">The template identifier</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The email template view model</returns>
        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public virtual async Task<ActionResult<TViewModel>> GetById([FromQuery] TKey id, CancellationToken cancellationToken)
        {
            // The id comes from the query string, so for a derived controller named
            // EmailTemplatesController the call is GET api/EmailTemplates/GetById?id=5; a value
            // that cannot convert to TKey leaves ModelState invalid and is answered with 400.
            if (!ModelState.IsValid)
            {
                return BadRequest(new ValidationProblemDetails(ModelState));
            }

            try
            {
                var viewModel = await GetByIdCoreAsync(id, cancellationToken);
                // A null view model from the logic means no template has that key, and it is
                // answered with 404 rather than treated as an error.
                if (viewModel == null)
                {
                    return NotFound();
                }
                
                return Ok(viewModel);
            }
            catch (Exception ex)
            {
                // The id is logged as the structured TemplateId property, not only as text.
                _logger.LogError(ex, "Error retrieving email template with ID {TemplateId}", id);
                return StatusCode(500, "An error occurred while retrieving the email template");
            }
        }
        
        /// <summary>
        /// Creates a new empty email template
        /// </summary>
        /// <returns>A new email template view model</returns>
        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        public virtual ActionResult<TViewModel> NewEmailTemplate()
        {
            try
            {
                // The blank view model from NewEmailTemplateCore is returned as is and is not
                // passed to Add or Save here; the client posts it back to Save when filled in.
                var newTemplate = NewEmailTemplateCore();
                return Ok(newTemplate);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating new email template");
                return StatusCode(500, "An error occurred while creating a new email template");
            }
        }
        
        /// <summary>
        /// Saves an email template (creates new if ID is the default value, updates existing otherwise)
        /// </summary>
        /// <param name="viewModel">The email template view model</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The saved email template view model</returns>
        [HttpPost]
        [ProducesResponseType(200)]
        [ProducesResponseType(201)]
        [ProducesResponseType(400, Type = typeof(ValidationProblemDetails))]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public virtual async Task<ActionResult<TViewModel>> Save([FromBody] TViewModel viewModel, CancellationToken cancellationToken)
        {
            // A missing body or missing EmailTemplate is rejected before ModelState is read, so
            // the later steps can dereference viewModel.EmailTemplate without checks.
            if (viewModel == null || viewModel.EmailTemplate == null)
            {
                return BadRequest("Invalid email template data");
            }
            
            if (!ModelState.IsValid)
            {
                return BadRequest(new ValidationProblemDetails(ModelState));
            }
            
            // Content validation runs before anything is written, so a subject or body with errors
            // returns 400 without reaching AddEmailTemplate or SaveEmailTemplate.
            try
            {
                // Validate template content
                var validationResult = await _templateLogic.ValidateTemplateContent(
                    viewModel.EmailTemplate.Subject,
                    viewModel.EmailTemplate.EmailBody);
                
                if (!validationResult.IsValid)
                {
                    // Every validation error is added under the single key EmailTemplate, so two
                    // errors appear as two messages under that one key in
                    // ValidationProblemDetails.
                    foreach (var error in validationResult.Errors)
                    {
                        ModelState.AddModelError("EmailTemplate", error);
                    }
                    return BadRequest(new ValidationProblemDetails(ModelState));
                }
                
                // The default value of TKey marks a new template: 0 for an int key or Guid.Empty
                // for a Guid key means create, and any other value means update.
                var isCreate = EqualityComparer<TKey>.Default.Equals(
                    viewModel.EmailTemplate.IDEmailTemplate,
                    default(TKey));
                
                var savedViewModel = await SaveCoreAsync(viewModel, isCreate, cancellationToken);
                
                if (isCreate)
                {
                    // A create answers 201 with a Location header built from GetById and the key
                    // read back from the saved view model; a template stored under key 42 points
                    // at GetById?id=42.
                    return CreatedAtAction(nameof(GetById), new { id = savedViewModel.EmailTemplate.IDEmailTemplate }, savedViewModel);
                }
                
                // Updates answer 200 with the reloaded view model, not the one that was posted.
                return Ok(savedViewModel);
            }
            catch (TemplateNotFoundException)
            {
                // SaveCoreAsync raises this when the reload after writing returns null; any such
                // exception from the save path becomes a 404 with no log entry.
                return NotFound();
            }
            catch (TemplateValidationException ex)
            {
                // Errors carried by the exception join ModelState under the same EmailTemplate key
                // as the pre-save validation errors, so clients read both kinds the same way.
                foreach (var error in ex.Errors)
                {
                    ModelState.AddModelError("EmailTemplate", error);
                }
                return BadRequest(new ValidationProblemDetails(ModelState));
            }
            catch (Exception ex)
            {
                // Other failures, including exceptions from the logic's add or save, are logged
                // and answered with a generic 500.
                _logger.LogError(ex, "Error saving email template");
                return StatusCode(500, "An error occurred while saving the email template");
            }
        }
        
        /// <summary>
        /// Deletes an email template
        /// </summary>
        /// <param name="id">The template identifier</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Result of the deletion operation</returns>
        [HttpDelete]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public virtual async Task<IActionResult> Delete([FromQuery] TKey id, CancellationToken cancellationToken)
        {
            // As in GetById, a key that fails to bind to TKey is answered with 400.
            if (!ModelState.IsValid)
            {
                return BadRequest(new ValidationProblemDetails(ModelState));
            }

            try
            {
                // False from DeleteCoreAsync means nothing was removed and becomes 404; true gives
                // an empty 200.
                var result = await DeleteCoreAsync(id, cancellationToken);
                if (!result)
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
        
        #endregion
        
        #region Additional Endpoints
        
        /// <summary>
        /// Previews an email template with sample data
        /// </summary>
        /// <param name="request">The preview request</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The rendered preview</returns>
        [HttpPost]
        [ProducesResponseType(200, Type = typeof(PreviewResult))]
        [ProducesResponseType(400, Type = typeof(PreviewResult))]
        public virtual async Task<ActionResult<PreviewResult>> Preview([FromBody] PreviewRequest request, CancellationToken cancellationToken)
        {
            // Only a null request is rejected here; null fields inside it get defaults in
            // PreviewCoreAsync.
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
                // Unlike the CRUD actions, which hide the message behind a 500, a failure here
                // answers 400 with a PreviewResult whose IsValid is false and whose Errors holds
                // the exception message.
                _logger.LogError(ex, "Error previewing email template");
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
        /// Gets available fields for a specific template type
        /// </summary>
        /// <param name="templateType">The template type</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Available fields result</returns>
        [HttpGet]
        [ProducesResponseType(200, Type = typeof(FieldsResult))]
        [ProducesResponseType(400, Type = typeof(FieldsResult))]
        public virtual async Task<ActionResult<FieldsResult>> Fields([FromQuery] string templateType, CancellationToken cancellationToken)
        {
            // Null, empty or whitespace-only values such as "  " get a plain-text 400 before the
            // logic is called.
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
                // A failure still returns the FieldsResult shape, with an empty field list, so
                // clients read IsValid and Errors from one type on both success and failure.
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
        /// Gets sample data for a specific template type
        /// </summary>
        /// <param name="templateType">The template type</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Sample data result</returns>
        [HttpGet]
        [ProducesResponseType(200, Type = typeof(SampleDataResult))]
        [ProducesResponseType(400, Type = typeof(SampleDataResult))]
        public virtual async Task<ActionResult<SampleDataResult>> SampleData([FromQuery] string templateType, CancellationToken cancellationToken)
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
                // Same shape as the Fields failure: an empty dictionary plus the exception
                // message, answered with 400 rather than 500.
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
        /// Gets all supported email template types
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>List of supported template type names</returns>
        [HttpGet]
        [ProducesResponseType(200, Type = typeof(List<string>))]
        [ProducesResponseType(500)]
        public virtual async Task<ActionResult<List<string>>> Types(CancellationToken cancellationToken)
        {
            try
            {
                // Any failure becomes a logged 500; unlike Fields and SampleData, no result object
                // carries the error text.
                var types = await TypesCoreAsync(cancellationToken);
                return Ok(types);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving email template types");
                return StatusCode(500, "An error occurred while retrieving template types");
            }
        }

        /// <summary>
        /// Validates email template content for syntax and structure
        /// </summary>
        /// <param name="request">The validation request</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Validation result</returns>
        [HttpPost]
        [ProducesResponseType(200, Type = typeof(ValidationResult))]
        [ProducesResponseType(400)]
        public virtual async Task<ActionResult<ValidationResult>> Validate([FromBody] ValidateRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                return BadRequest("Invalid validation request");
            }
            
            try
            {
                // Content with errors still answers 200 with IsValid false in the body; 400 comes
                // only from a null request or an exception.
                var result = await ValidateCoreAsync(request, cancellationToken);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error validating email template");
                return BadRequest(new ValidationResult
                {
                    IsValid = false,
                    Errors = new List<string> { ex.Message }
                });
            }
        }

        #endregion

        #region Core Methods

        /// <summary>
        /// Core method for getting all email templates
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>List of email templates</returns>
        protected virtual async Task<List<IEmailTemplate<TKey>>> GetCoreAsync(CancellationToken cancellationToken)
        {
            // GetEmailTemplates is synchronous, so it and ToList run on a thread-pool thread, and
            // ToList materialises the sequence there before returning. If the token is already
            // cancelled, Task.Run does not start the work and the awaited task throws, which Get
            // turns into a 500.
            return await Task.Run(() => _templateLogic.GetEmailTemplates().ToList(), cancellationToken);
        }

        /// <summary>
        /// Core method for retrieving an email template as a view model.
        /// </summary>
        /// <param name="id">The identifier of the template to retrieve.</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The email template view model</returns>
        protected virtual async Task<TViewModel> GetByIdCoreAsync(TKey id, CancellationToken cancellationToken)
        {
            // A null result stands for an unknown key; GetById turns it into 404 and SaveCoreAsync
            // into TemplateNotFoundException, so both callers rely on that null.
            return await _templateLogic.GetEmailTemplate<TViewModel, TEntity>(id, cancellationToken);
        }

        /// <summary>
        /// Core method for creating a new view model from a new email template.
        /// </summary>
        /// <returns>The new email template view model</returns>
        protected virtual TViewModel NewEmailTemplateCore()
        {
            // The new() constraint on TViewModel is what allows this parameterless construction.
            var viewModel = new TViewModel();
            // The logic supplies the blank template, and its property values are then copied by
            // reflection onto the view model's EmailTemplate, so the view model starts with
            // whatever defaults the logic sets.
            var newTemplate = _templateLogic.NewEmailTemplate();
            
            // Copy properties from template to view model
            Talrenia.Common.Helpers.Reflection.ReflectionCopy(newTemplate, viewModel.EmailTemplate);
            
            return viewModel;
        }

        /// <summary>
        /// Core method for saving an email template.
        /// </summary>
        /// <param name="viewModel">The email template view model to save.</param>
        /// <param name="isCreate">True if creating a new template, false if updating existing.</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The saved email template view model</returns>
        protected virtual async Task<TViewModel> SaveCoreAsync(TViewModel viewModel, bool isCreate, CancellationToken cancellationToken)
        {
            // The reload below uses this returned template's key rather than the posted one, so a
            // create is read back under the key the logic returns.
            IEmailTemplate<TKey> savedTemplate;
            
            if (isCreate)
            {
                // The entity inside the view model is passed, not the view model itself; isCreate
                // comes from Save's default-key check.
                savedTemplate = await _templateLogic.AddEmailTemplate(viewModel.EmailTemplate);
            }
            else
            {
                savedTemplate = await _templateLogic.SaveEmailTemplate(viewModel.EmailTemplate);
            }
            
            // Get the saved template back as a view model to return fresh data
            var resultViewModel = await GetByIdCoreAsync(savedTemplate.IDEmailTemplate, cancellationToken);
            // Reading back through GetByIdCoreAsync makes the response reflect stored data and any
            // override of that method; a null here throws TemplateNotFoundException, which Save
            // turns into 404 although the write has already taken place.
            if (resultViewModel == null)
            {
                throw new TemplateNotFoundException($"Template with ID {savedTemplate.IDEmailTemplate} not found after save");
            }
            
            return resultViewModel;
        }

        /// <summary>
        /// Core method for deleting an email template
        /// </summary>
        /// <param name="id">The template identifier</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if deleted successfully</returns>
        protected virtual async Task<bool> DeleteCoreAsync(TKey id, CancellationToken cancellationToken)
        {
            // True when a template was removed; false makes Delete answer 404.
            return await _templateLogic.DeleteEmailTemplate(id);
        }

        /// <summary>
        /// Core method for previewing an email template
        /// </summary>
        /// <param name="request">The preview request</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The rendered preview</returns>
        protected virtual async Task<PreviewResult> PreviewCoreAsync(PreviewRequest request, CancellationToken cancellationToken)
        {
            // Create a template with the request content for preview
            var previewTemplate = _templateLogic.NewEmailTemplate();
            // Null request fields fall back to empty strings and the type to "Generic", so a
            // request carrying only a body renders with an empty subject as a Generic template.
            previewTemplate.EmailBody = request.EmailBody ?? string.Empty;
            previewTemplate.Subject = request.Subject ?? string.Empty;
            previewTemplate.EmailTemplateType = request.TemplateType ?? "Generic";

            // Without sample data the template is rendered against an empty dictionary.
            // Posted values arrive as JsonElement, which the renderer cannot walk, so they are
            // turned into plain dictionaries, lists and values first.
            var sampleData = (request.SampleData ?? new Dictionary<string, object>()).ToDictionary(p => p.Key, p => ToPlainValue(p.Value));
            var renderResult = await _templateLogic.PreviewEmailTemplate(previewTemplate, sampleData);

            // Render failures come back as data, not exceptions: IsSuccess false maps to IsValid
            // false with ErrorMessage, or "Unknown error" when that is null, and Preview still
            // answers 200.
            return new PreviewResult
            {
                RenderedBody = renderResult.RenderedBody,
                RenderedSubject = renderResult.RenderedSubject,
                IsValid = renderResult.IsSuccess,
                Errors = renderResult.IsSuccess ? new List<string>() : new List<string> { renderResult.ErrorMessage ?? "Unknown error" }
            };
        }

        private static object ToPlainValue(object value)
        {
            if (value is not JsonElement element)
            {
                return value;
            }

            return element.ValueKind switch
            {
                JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => ToPlainValue(p.Value)),
                JsonValueKind.Array => element.EnumerateArray().Select(e => ToPlainValue(e)).ToList(),
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.GetDecimal(),
                JsonValueKind.True or JsonValueKind.False => element.GetBoolean(),
                _ => null
            };
        }

        /// <summary>
        /// Core method for getting available fields for a template type
        /// </summary>
        /// <param name="templateType">The template type</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Fields result</returns>
        protected virtual async Task<FieldsResult> FieldsCoreAsync(string templateType, CancellationToken cancellationToken)
        {
            // Exceptions from the lookup propagate to Fields, which answers 400; a normal return
            // is always reported as valid with no errors.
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
        /// Core method for getting sample data for a template type
        /// </summary>
        /// <param name="templateType">The template type</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Sample data result</returns>
        protected virtual async Task<SampleDataResult> SampleDataCoreAsync(string templateType, CancellationToken cancellationToken)
        {
            // As with FieldsCoreAsync, a normal return is always IsValid true, and the dictionary
            // from the logic is passed through unchanged.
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
        /// Core method for getting all template types
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>List of template type names</returns>
        protected virtual async Task<List<string>> TypesCoreAsync(CancellationToken cancellationToken)
        {
            // The list from the logic is returned unchanged; failures propagate to Types, which
            // answers 500.
            return await _templateLogic.GetEmailTemplateTypes();
        }

        /// <summary>
        /// Core method for validating email template content
        /// </summary>
        /// <param name="request">The validation request</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Validation result</returns>
        protected virtual async Task<ValidationResult> ValidateCoreAsync(ValidateRequest request, CancellationToken cancellationToken)
        {
            // Only subject and body reach the logic; this is the same check that gates Save, so a
            // client can test content against the rules Save applies.
            var result = await _templateLogic.ValidateTemplateContent(request.Subject, request.EmailBody);
            
            return new ValidationResult
            {
                IsValid = result.IsValid,
                Errors = result.Errors
            };
        }

        /// <summary>
        /// Generates sample value for a field based on its type
        /// </summary>
        /// <param name="field">The field</param>
        /// <returns>Sample value</returns>
        protected virtual object GetSampleValueForField(EmailTemplateField field)
        {
            // Type is lower-cased before matching, so "Int32" and "int32" both yield 123, and Type
            // must not be null. Unlisted types such as "guid" fall back like strings: the field's
            // Example, or "Sample " plus the name, giving "Sample OrderId" for a field named
            // OrderId with no example. Dates come from the local clock, so "datetime" includes the
            // current time and "date" cuts it to midnight.
            return field.Type.ToLower() switch
            {
                "string" => field.Example ?? "Sample " + field.Name,
                "int" or "int32" => 123,
                "int64" => 123L,
                "decimal" => 123.45m,
                "double" => 123.45d,
                "float" => 123.45f,
                "bool" or "boolean" => true,
                "datetime" => DateTime.Now,
                "date" => DateTime.Now.Date,
                _ => field.Example ?? "Sample " + field.Name
            };
        }

        #endregion
    }

    #region Custom Exception Classes

    /// <summary>
    /// Exception thrown when an email template is not found
    /// </summary>
    public class TemplateNotFoundException : Exception
    {
        /// <summary>
        /// Carries only a message; Save catches this type and answers 404 without logging.
        /// </summary>
        public TemplateNotFoundException(string message) : base(message) { }
    }
    
    /// <summary>
    /// Exception thrown when template validation fails
    /// </summary>
    public class TemplateValidationException : Exception
    {
        /// <summary>
        /// Never null: both constructors replace a null list with an empty one, so Save loops over
        /// it without a check.
        /// </summary>
        public List<string> Errors { get; }
        
        public TemplateValidationException(string message, List<string> errors) : base(message)
        {
            Errors = errors ?? new List<string>();
        }
        
        /// <summary>
        /// Supplies a fixed message when the caller has only the error list.
        /// </summary>
        public TemplateValidationException(List<string> errors) : base("Template validation failed")
        {
            Errors = errors ?? new List<string>();
        }
    }
    
    #endregion

    #region Request Models

    /// <summary>
    /// Request model for previewing email templates
    /// </summary>
    public class PreviewRequest
    {
        /// <summary>
        /// The template type
        /// </summary>
        public string TemplateType { get; set; }
        
        /// <summary>
        /// The template subject
        /// </summary>
        public string Subject { get; set; }
        
        /// <summary>
        /// The template body content
        /// </summary>
        public string EmailBody { get; set; }
        
        /// <summary>
        /// The sample data to use for preview
        /// </summary>
        public Dictionary<string, object> SampleData { get; set; }
    }

    /// <summary>
    /// Request model for validating email template content
    /// </summary>
    public class ValidateRequest
    {
        /// <summary>
        /// The template type to validate against
        /// </summary>
        public string TemplateType { get; set; }

        /// <summary>
        /// The subject to validate
        /// </summary>
        public string Subject { get; set; } = string.Empty;

        /// <summary>
        /// The email body to validate
        /// </summary>
        public string EmailBody { get; set; } = string.Empty;
    }

    #endregion

    #region Additional Exception Classes

    /// <summary>
    /// Used when a template has been saved but could not be retrieved.
    /// </summary>
    public class TemplateSavedButNotLoadedException<TKey> : Exception
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Holds the stored template's key, which the message also embeds, for example "Template 42
        /// was saved but could not be loaded".
        /// </summary>
        public TKey NewId { get; }

        public TemplateSavedButNotLoadedException(TKey newId)
            : base($"Template {newId} was saved but could not be loaded")
        {
            NewId = newId;
        }
    }

    #endregion
}
