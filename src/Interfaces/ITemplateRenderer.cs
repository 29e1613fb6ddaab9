/*
 * Declares a contract for rendering a template string against a model object, either synchronously
 * or asynchronously, and for checking a template.
 */
using System.Threading.Tasks;

namespace Talrenia.EmailTemplate.Angular.Interfaces
{
    public interface ITemplateRenderer
    {
        string Render(string template, object model);
        Task<string> RenderAsync(string template, object model);
        /// <summary>
        /// Returns a validity flag and passes a text result back through the out parameter.
        /// </summary>
        bool ValidateTemplate(string template, out string error);
    }
}
