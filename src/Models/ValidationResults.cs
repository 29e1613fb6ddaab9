namespace Talrenia.EmailTemplate.Angular.Models;

using System.Collections.Generic;

/// <summary>
/// Result of the template service's syntax check.
/// </summary>
public class TemplateValidationResult
{
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = new List<string>();
}

/// <summary>
/// Result of the logic's check of subject and body content.
/// </summary>
public class EmailTemplateValidationResult
{
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = new List<string>();
}
