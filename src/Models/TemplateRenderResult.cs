namespace Talrenia.EmailTemplate.Angular.Models;

using System;
using System.Text.Json.Serialization;
using Talrenia.Common.Models;

/// <summary>
/// Base template rendering result.
/// </summary>
public class TemplateRenderResult
{
    /// <summary>
    /// Gets or sets a value indicating whether rendering was successful.
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Gets or sets the rendered body content.
    /// </summary>
    public string RenderedBody { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the rendered subject.
    /// </summary>
    public string RenderedSubject { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the error message if rendering failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Template rendering result with template reference.
/// </summary>
/// <typeparam name="TKey">The type of the entity key.</typeparam>
public class TemplateRenderResult<TKey> : TemplateRenderResult
    where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Gets or sets the template that was rendered.
    /// </summary>
    [JsonIgnore]
    public IEmailTemplate<TKey>? Template { get; set; }
}
