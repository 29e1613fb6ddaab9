namespace Talrenia.EmailTemplate.Angular.Models;

using System.Collections.Generic;

/// <summary>
/// Template metadata containing field structure information.
/// </summary>
public class EmailTemplateMetadata
{
    /// <summary>
    /// Gets or sets the template type.
    /// </summary>
    public string TemplateType { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the list of template fields.
    /// </summary>
    public List<EmailTemplateField> Fields { get; set; } = new List<EmailTemplateField>();

    /// <summary>
    /// Gets or sets a value indicating whether the metadata is valid.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// Gets or sets the validation error message if invalid.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
