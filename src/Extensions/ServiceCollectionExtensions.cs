using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Talrenia.EmailTemplate.Angular.Interfaces;
using Talrenia.EmailTemplate.Angular.Logic;
using Talrenia.EmailTemplate.Angular.Renderers;

namespace Talrenia.EmailTemplate.Angular.Extensions;

/// <summary>
/// Extension methods for service registration
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds email template services to the service collection
    /// </summary>
    /// <typeparam name="TKey">The key type for email templates</typeparam>
    /// <param name="services">Service collection</param>
    /// <returns>Service collection</returns>
    public static IServiceCollection AddEmailTemplateServices<TKey>(this IServiceCollection services)
        where TKey : struct, IEquatable<TKey>
    {
        // This overload registers no memory cache or template service; AddEmailTemplateService
        // does that.
        return AddEmailTemplateServices<TKey, BaseEmailTemplateLogic<TKey>>(services);
    }

    /// <summary>
    /// Adds email template services to the service collection with a custom logic implementation
    /// </summary>
    /// <typeparam name="TKey">The key type for email templates</typeparam>
    /// <typeparam name="TLogic">The email template logic implementation</typeparam>
    /// <param name="services">Service collection</param>
    /// <returns>Service collection</returns>
    public static IServiceCollection AddEmailTemplateServices<TKey, TLogic>(this IServiceCollection services)
        where TKey : struct, IEquatable<TKey>
        where TLogic : class, IEmailTemplateLogic<TKey>
    {
        // The renderer and logic are scoped, so one instance is shared within a request and a new
        // one is made for each request.
        services.AddScoped<ITemplateRenderer, HandlebarsRenderer>();
        services.AddScoped<IEmailTemplateLogic<TKey>, TLogic>();

        return services;
    }

    /// <summary>
    /// Adds email template services to the service collection with configuration options
    /// </summary>
    /// <typeparam name="TKey">The key type for email templates</typeparam>
    /// <param name="services">Service collection</param>
    /// <param name="configureOptions">Configuration action</param>
    /// <returns>Service collection</returns>
    public static IServiceCollection AddEmailTemplateServices<TKey>(this IServiceCollection services, Action<EmailTemplateServiceOptions> configureOptions)
        where TKey : struct, IEquatable<TKey>
    {
        var options = new EmailTemplateServiceOptions();
        // A null configuration action is allowed, and the defaults stay in place.
        configureOptions?.Invoke(options);

        // Options are a singleton built once at registration; changing them later affects every
        // consumer.
        services.AddSingleton(options);

        return AddEmailTemplateServices<TKey>(services);
    }

    /// <summary>
    /// Adds a specific implementation of email template service for a given TKey
    /// </summary>
    /// <typeparam name="TService">The service implementation type</typeparam>
    /// <typeparam name="TKey">The key type for email templates</typeparam>
    /// <param name="services">Service collection</param>
    /// <returns>Service collection</returns>
    public static IServiceCollection AddEmailTemplateService<TService, TKey>(this IServiceCollection services)
        where TService : class, IEmailTemplateService<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        // AddMemoryCache is needed because the base service reads field metadata through
        // IMemoryCache.
        services.AddMemoryCache();
        
        // Register logic service (defaults to BaseEmailTemplateLogic unless one is registered already)
        services.TryAddScoped<IEmailTemplateLogic<TKey>, BaseEmailTemplateLogic<TKey>>();
        services.AddScoped<IEmailTemplateService<TKey>, TService>();

        return services;
    }

    /// <summary>
    /// Convenience method to register all Angular-compatible email services with default configuration
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <returns>Service collection</returns>
    public static IServiceCollection AddAngularEmailServices(this IServiceCollection services)
    {
        services.AddScoped<ITemplateRenderer, HandlebarsRenderer>();
        // The key type is fixed to int here; hosts that use other key types should call the
        // generic overloads.
        services.AddScoped<IEmailTemplateLogic<int>, BaseEmailTemplateLogic<int>>();

        return services;
    }
}

/// <summary>
/// Configuration options for the email template services
/// </summary>
public class EmailTemplateServiceOptions
{
    /// <summary>
    /// Gets or sets whether to enable template validation
    /// </summary>
    public bool EnableTemplateValidation { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to automatically register template types
    /// </summary>
    public bool RegisterTemplateTypes { get; set; } = true;

    /// <summary>
    /// Gets or sets the default page size for template listing
    /// </summary>
    public int DefaultPageSize { get; set; } = 50;
}
