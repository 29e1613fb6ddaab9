namespace Talrenia.EmailTemplate.Angular.Models;

using System;
using System.Collections.Generic;
using Talrenia.Common.Models;

/// <summary>
/// View model for an email template with its user and role assignments.
/// </summary>
/// <typeparam name="TKey">The type of the entity key.</typeparam>
/// <typeparam name="TTemplate">The type of the template entity.</typeparam>
public class EmailTemplateViewModel<TKey, TTemplate>
    where TKey : struct, IEquatable<TKey>
    where TTemplate : class, IEmailTemplate<TKey>, new()
{
    /// <summary>
    /// Gets or sets the email template.
    /// </summary>
    public TTemplate EmailTemplate { get; set; } = new TTemplate();

    /// <summary>
    /// Gets or sets the list of assigned users.
    /// </summary>
    public List<string> AssignedUsers { get; set; } = new List<string>();

    /// <summary>
    /// Gets or sets the list of assigned roles.
    /// </summary>
    public List<string> AssignedRoles { get; set; } = new List<string>();
}
