namespace Talrenia.EmailTemplate.Angular.Models;

/// <summary>
/// A field a template of a given type can use, as listed by the Fields action.
/// </summary>
public class EmailTemplateField
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Example { get; set; }
    public bool IsRequired { get; set; }
    public string ParentCollection { get; set; }
    public string ItemTypeName { get; set; }
}
