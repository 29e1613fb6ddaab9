namespace Talrenia.EmailTemplate.Angular.Models;

using System.Collections.Generic;

/// <summary>
/// Answer of the Preview action.
/// </summary>
public class PreviewResult
{
    public string RenderedBody { get; set; } = string.Empty;
    public string RenderedSubject { get; set; } = string.Empty;
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = new List<string>();
}

/// <summary>
/// Answer of the Fields action.
/// </summary>
public class FieldsResult
{
    public string TemplateType { get; set; }
    public List<EmailTemplateField> AvailableFields { get; set; } = new List<EmailTemplateField>();
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = new List<string>();
}

/// <summary>
/// Answer of the SampleData action.
/// </summary>
public class SampleDataResult
{
    public string TemplateType { get; set; }
    public Dictionary<string, object> SampleData { get; set; } = new Dictionary<string, object>();
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = new List<string>();
}

/// <summary>
/// Answer of the Validate action.
/// </summary>
public class ValidationResult
{
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = new List<string>();
}
