// Stand-in for the Talrenia.EmailNote package, which no registry serves: only the members this project calls.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using HandlebarsDotNet;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.Models;

namespace Talrenia.EmailNote.Data
{
    /// <summary>A stored email template.</summary>
    public class EmailTemplateEntity<TKey> : IEmailTemplate<TKey> where TKey : struct, IEquatable<TKey>
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public TKey IDEmailTemplate { get; set; }
        public string Title { get; set; }
        public string Subject { get; set; }
        public string EmailBody { get; set; }
        public string EmailTemplateType { get; set; }
    }

    public interface IEmailNoteDbContext<TKey> where TKey : struct, IEquatable<TKey>
    {
        DbSet<EmailTemplateEntity<TKey>> EmailTemplate { get; }
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>The EF Core context; the host chooses its provider.</summary>
    public class EmailNoteDbContext<TKey>(DbContextOptions<EmailNoteDbContext<TKey>> options)
        : DbContext(options), IEmailNoteDbContext<TKey> where TKey : struct, IEquatable<TKey>
    {
        public DbSet<EmailTemplateEntity<TKey>> EmailTemplate => Set<EmailTemplateEntity<TKey>>();
    }
}

namespace Talrenia.EmailNote.Helpers
{
    /// <summary>Marks a view model as a template type, under Name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EmailViewModelAttribute(string name = null) : Attribute
    {
        public string Name { get; set; } = name;
    }

    public class TypeLoader
    {
        public static TypeLoader Instance { get; } = new();

        public record TypeEntry(Type Type);

        /// <summary>Each type in the loaded assemblies that carries T.</summary>
        public List<TypeEntry> FindTypesWithAttribute<T>() where T : Attribute
        {
            var result = new List<TypeEntry>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                result.AddRange(types.Where(t => t.GetCustomAttribute<T>(false) != null).Select(t => new TypeEntry(t)));
            }
            return result;
        }
    }

    public interface IEmailTemplateEngine
    {
        Task<string> RenderAsync(string template, Dictionary<string, object> context, Dictionary<string, object> partials);
    }

    /// <summary>Renders through Handlebars.Net.</summary>
    public class HandlebarsEmailTemplateEngine : IEmailTemplateEngine
    {
        public Task<string> RenderAsync(string template, Dictionary<string, object> context, Dictionary<string, object> partials)
            => Task.FromResult(Handlebars.Compile(template)(context));
    }
}
