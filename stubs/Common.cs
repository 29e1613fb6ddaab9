// Stand-in for the Talrenia.Common package, which no registry serves: only the members this project calls.
using System.Reflection;
using Microsoft.EntityFrameworkCore;

namespace Talrenia.Common.Models
{
    /// <summary>An email template as stored and edited.</summary>
    public interface IEmailTemplate<TKey> where TKey : struct, IEquatable<TKey>
    {
        TKey IDEmailTemplate { get; set; }
        string Title { get; set; }
        string Subject { get; set; }
        string EmailBody { get; set; }
        string EmailTemplateType { get; set; }
    }
}

namespace Talrenia.Common.Helpers
{
    using Talrenia.Common.Models;

    /// <summary>Copies public property values by name.</summary>
    public static class Reflection
    {
        public static void ReflectionCopy(object source, object target)
        {
            foreach (var sourceProp in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var targetProp = target.GetType().GetProperty(sourceProp.Name, BindingFlags.Public | BindingFlags.Instance);
                if (sourceProp.CanRead && sourceProp.GetIndexParameters().Length == 0 && targetProp != null && targetProp.CanWrite
                    && targetProp.PropertyType.IsAssignableFrom(sourceProp.PropertyType))
                    targetProp.SetValue(target, sourceProp.GetValue(source));
            }
        }

        public static void ReflectionCopyToDictionary(this object source, Dictionary<string, object> target)
        {
            foreach (var prop in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (prop.CanRead && prop.GetIndexParameters().Length == 0)
                    target[prop.Name] = prop.GetValue(source);
            }
        }

        public static TKey GetId<TKey>(this IEmailTemplate<TKey> template) where TKey : struct, IEquatable<TKey>
            => template.IDEmailTemplate;
    }
}

namespace Talrenia.Common.Validation
{
    /// <summary>Collects model errors by key.</summary>
    public class ModelStateTracker
    {
        public Dictionary<string, List<string>> Errors { get; } = new();

        public bool IsValid => Errors.Count == 0;

        public void AddModelError(string key, string message)
        {
            if (!Errors.TryGetValue(key, out var list))
                Errors[key] = list = new List<string>();
            list.Add(message);
        }
    }
}

namespace Talrenia.Common
{
    public static class DbSetExtensions
    {
        /// <summary>A new entity for the set, not yet added to it.</summary>
        public static T New<T>(this DbSet<T> set) where T : class, new() => new T();
    }
}
