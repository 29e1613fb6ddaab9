/*
 * Wraps a private Handlebars.NET environment as an ITemplateRenderer for email text. The
 * constructor creates the environment and then registers formatting, string, conditional, list and
 * arithmetic helpers on it, so every template compiled later can call them by name. Render
 * compiles the template text and applies it to a model on each call, RenderAsync runs that same
 * work on the thread pool, and ValidateTemplate compiles and runs a template once against an empty
 * object and reports errors as text. Helpers that get missing or unparseable input mostly write
 * nothing instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HandlebarsDotNet;
using Talrenia.EmailTemplate.Angular.Interfaces;

namespace Talrenia.EmailTemplate.Angular.Renderers
{
    /// <summary>
    /// Holds no state besides the configured environment, so one instance can render any number of
    /// templates.
    /// </summary>
    public class HandlebarsRenderer : ITemplateRenderer
    {
        /// <summary>
        /// Comes from Handlebars.Create, so the helpers registered here live only in this instance
        /// and not in the global Handlebars environment.
        /// </summary>
        private readonly IHandlebars handlebars;

        public HandlebarsRenderer()
        {
            this.handlebars = Handlebars.Create();
            // Helpers must be registered before any Compile call, so both Render and
            // ValidateTemplate depend on the constructor finishing this step.
            this.ConfigureHandlebars();
        }

        private void ConfigureHandlebars()
        {
            // Register custom helpers for email templates

            // Date formatting helper
            this.handlebars.RegisterHelper("formatDate", (writer, context, parameters) =>
            {
                // With no argument or a null first argument the helper writes nothing at all.
                if (parameters.Length > 0 && parameters[0] != null)
                {
                    DateTime date;
                    // A DateTime value is used as is; anything else goes through its string form
                    // and DateTime.TryParse under the current culture.
                    if (parameters[0] is DateTime dt)
                    {
                        date = dt;
                    }
                    else if (DateTime.TryParse(parameters[0].ToString(), out date))
                    {
                        // Successfully parsed
                    }
                    else
                    {
                        // Written as a safe string, so the text goes out without HTML encoding.
                        writer.WriteSafeString("Invalid Date");
                        return;
                    }

                    // With no second argument, or a null one, the null format falls to the last
                    // arm, which uses "MM/dd/yyyy"; 2024-03-05 then prints as 03/05/2024.
                    var format = parameters.Length > 1 ? parameters[1]?.ToString() : "MM/dd/yyyy";

                    // Each listed arm gives the same output as passing that pattern to ToString;
                    // the last arm accepts any other .NET date format, and an invalid format
                    // string makes ToString throw a FormatException.
                    string formattedDate = format switch
                    {
                        "MM/dd/yyyy" => date.ToString("MM/dd/yyyy"),
                        "yyyy-MM-dd" => date.ToString("yyyy-MM-dd"),
                        "MMM dd, yyyy" => date.ToString("MMM dd, yyyy"),
                        "MM/dd/yyyy HH:mm" => date.ToString("MM/dd/yyyy HH:mm"),
                        "MM/dd/yyyy hh:mm tt" => date.ToString("MM/dd/yyyy hh:mm tt"),
                        "yyyy-MM-dd HH:mm:ss" => date.ToString("yyyy-MM-dd HH:mm:ss"),
                        "HH:mm" => date.ToString("HH:mm"),
                        "hh:mm tt" => date.ToString("hh:mm tt"),
                        "MMM dd, yyyy HH:mm" => date.ToString("MMM dd, yyyy HH:mm"),
                        _ => date.ToString(format ?? "MM/dd/yyyy"),
                    };

                    // Unlike WriteSafeString, Write lets Handlebars encode the text for HTML.
                    writer.Write(formattedDate);
                }
            });

            // Currency formatting helper
            this.handlebars.RegisterHelper("formatCurrency", (writer, context, parameters) =>
            {
                // An amount that does not parse as a decimal produces no output.
                if (parameters.Length > 0)
                {
                    decimal amount;
                    if (decimal.TryParse(parameters[0]?.ToString(), out amount))
                    {
                        // Both a missing and a null second argument mean USD, which maps straight
                        // to en-US.
                        var currency = parameters.Length > 1 ? parameters[1]?.ToString() ?? "USD" : "USD";
                        // Other codes take a culture of a region that uses that currency, English
                        // first; an unknown code falls back to en-US. 1234.5 renders as $1,234.50.
                        var culture = currency == "USD" ? "en-US" : CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                            .Where(c => new RegionInfo(c.Name).ISOCurrencySymbol == currency)
                            .OrderBy(c => !c.Name.StartsWith("en-")).Select(c => c.Name).FirstOrDefault() ?? "en-US";
                        writer.WriteSafeString(amount.ToString("C", new CultureInfo(culture)));
                    }
                }
            });

            // Number formatting helper
            this.handlebars.RegisterHelper("formatNumber", (writer, context, parameters) =>
            {
                // Unparseable input writes nothing; the number is parsed and printed under the
                // current culture.
                if (parameters.Length > 0)
                {
                    decimal number;
                    if (decimal.TryParse(parameters[0]?.ToString(), out number))
                    {
                        // A missing, unparseable, zero or negative decimal count yields N0, so
                        // 1234.567 prints as 1,235, while a count of 2 gives 1,234.57 under en-US.
                        var decimals = parameters.Length > 1 && int.TryParse(parameters[1]?.ToString(), out int dec) ? dec : 0;
                        var format = decimals > 0 ? $"N{decimals}" : "N0";
                        writer.WriteSafeString(number.ToString(format));
                    }
                }
            });

            // String manipulation helpers
            this.handlebars.RegisterHelper("uppercase", (writer, context, parameters) =>
            {
                if (parameters.Length > 0)
                {
                    // ToUpper uses the current culture; null becomes an empty string.
                    writer.Write(parameters[0]?.ToString()?.ToUpper() ?? string.Empty);
                }
            });

            this.handlebars.RegisterHelper("lowercase", (writer, context, parameters) =>
            {
                if (parameters.Length > 0)
                {
                    writer.Write(parameters[0]?.ToString()?.ToLower() ?? string.Empty);
                }
            });

            // Conditional helpers
            this.handlebars.RegisterHelper("ifEquals", (output, options, context, parameters) =>
            {
                // Block helper: the two values are compared as strings, so the number 5 and the
                // text "5" match, and two nulls also match; with fewer than two arguments neither
                // the block nor its else part is rendered.
                if (parameters.Length >= 2)
                {
                    var value1 = parameters[0]?.ToString();
                    var value2 = parameters[1]?.ToString();
                    if (value1 == value2)
                    {
                        options.Template(output, context);
                    }
                    else
                    {
                        options.Inverse(output, context);
                    }
                }
            });

            // Keep if_eq as alias for backward compatibility
            this.handlebars.RegisterHelper("if_eq", (output, options, context, parameters) =>
            {
                // Same body as ifEquals, so a change to one must be copied to the other to keep
                // them in step.
                if (parameters.Length >= 2)
                {
                    var value1 = parameters[0]?.ToString();
                    var value2 = parameters[1]?.ToString();
                    if (value1 == value2)
                    {
                        options.Template(output, context);
                    }
                    else
                    {
                        options.Inverse(output, context);
                    }
                }
            });

            // Default value helper
            this.handlebars.RegisterHelper("default", (writer, context, parameters) =>
            {
                if (parameters.Length >= 2)
                {
                    var value = parameters[0];
                    var defaultValue = parameters[1];
                    // Only a null value or one whose string form is empty takes the default; 0 and
                    // false are kept because their text is not empty.
                    var result = !string.IsNullOrEmpty(value?.ToString()) ? value : defaultValue;
                    writer.Write(result?.ToString() ?? string.Empty);
                }
            });

            // Truncate helper
            this.handlebars.RegisterHelper("truncate", (writer, context, parameters) =>
            {
                if (parameters.Length > 0)
                {
                    var text = parameters[0]?.ToString() ?? string.Empty;
                    // Defaults are 50 characters and the suffix "...", used when the arguments are
                    // missing or do not parse.
                    var maxLength = parameters.Length > 1 && int.TryParse(parameters[1]?.ToString(), out int len) ? len : 50;
                    var suffix = parameters.Length > 2 ? parameters[2]?.ToString() ?? "..." : "...";

                    if (text.Length <= maxLength)
                    {
                        writer.Write(text);
                    }
                    else
                    {
                        // The suffix counts toward the limit: a 60-character text with limit 50
                        // keeps 47 characters plus "...", 50 in total; a suffix longer than the
                        // limit leaves only the suffix.
                        writer.Write(text.Substring(0, Math.Max(0, maxLength - suffix.Length)) + suffix);
                    }
                }
            });

            // Email-specific helpers

            // Join helper for arrays/lists
            this.handlebars.RegisterHelper("join", (writer, context, parameters) =>
            {
                if (parameters.Length > 0)
                {
                    // A value that is not enumerable writes nothing; a string is enumerable, so
                    // "abc" is joined character by character as "a, b, c".
                    var collection = parameters[0] as System.Collections.IEnumerable;
                    var separator = parameters.Length > 1 ? parameters[1]?.ToString() ?? ", " : ", ";

                    if (collection != null)
                    {
                        var list = new List<string>();
                        foreach (var item in collection)
                        {
                            // Null items are skipped, so they leave no empty slot between
                            // separators.
                            if (item != null)
                            {
                                list.Add(item.ToString());
                            }
                        }

                        writer.Write(string.Join(separator, list));
                    }
                }
            });

            // Math helpers for calculations in emails
            this.handlebars.RegisterHelper("add", (writer, context, parameters) =>
            {
                // Both operands must parse as decimals or nothing is written; the sum prints with
                // the current culture and no fixed scale.
                if (parameters.Length >= 2)
                {
                    decimal num1, num2;
                    if (decimal.TryParse(parameters[0]?.ToString(), out num1) &&
                        decimal.TryParse(parameters[1]?.ToString(), out num2))
                    {
                        writer.WriteSafeString((num1 + num2).ToString());
                    }
                }
            });

            this.handlebars.RegisterHelper("subtract", (writer, context, parameters) =>
            {
                if (parameters.Length >= 2)
                {
                    decimal num1, num2;
                    if (decimal.TryParse(parameters[0]?.ToString(), out num1) &&
                        decimal.TryParse(parameters[1]?.ToString(), out num2))
                    {
                        writer.WriteSafeString((num1 - num2).ToString());
                    }
                }
            });

            this.handlebars.RegisterHelper("multiply", (writer, context, parameters) =>
            {
                if (parameters.Length >= 2)
                {
                    decimal num1, num2;
                    if (decimal.TryParse(parameters[0]?.ToString(), out num1) &&
                        decimal.TryParse(parameters[1]?.ToString(), out num2))
                    {
                        writer.WriteSafeString((num1 * num2).ToString());
                    }
                }
            });

            this.handlebars.RegisterHelper("divide", (writer, context, parameters) =>
            {
                if (parameters.Length >= 2)
                {
                    decimal num1, num2;
                    // A zero divisor also ends in no output instead of a DivideByZeroException.
                    if (decimal.TryParse(parameters[0]?.ToString(), out num1) &&
                        decimal.TryParse(parameters[1]?.ToString(), out num2) &&
                        num2 != 0)
                    {
                        writer.WriteSafeString((num1 / num2).ToString());
                    }
                }
            });

            // Unlike the other math helpers, every failed case, from too few arguments to a zero
            // divisor, ends in the "0%" written below.
            this.handlebars.RegisterHelper("percentage", (writer, context, parameters) =>
            {
                if (parameters.Length >= 2)
                {
                    decimal num1, num2;
                    if (decimal.TryParse(parameters[0]?.ToString(), out num1) &&
                        decimal.TryParse(parameters[1]?.ToString(), out num2) &&
                        num2 != 0)
                    {
                        // Defaults to one decimal place, so 1 of 3 gives 33.333... times 100,
                        // printed as 33.3%.
                        var decimals = parameters.Length > 2 && int.TryParse(parameters[2]?.ToString(), out int dec) ? dec : 1;
                        writer.WriteSafeString(((num1 / num2) * 100).ToString($"F{decimals}") + "%");
                        return;
                    }
                }

                writer.WriteSafeString("0%");
            });
        }

        /// <summary>
        /// Compiles the template on each call with no caching, so repeated renders of one template
        /// pay the compile cost each time.
        /// </summary>
        public string Render(string template, object model)
        {
            if (string.IsNullOrEmpty(template))
            {
                // Null and empty templates return an empty string without touching the model.
                return string.Empty;
            }

            try
            {
                var compiledTemplate = this.handlebars.Compile(template);
                return compiledTemplate(model);
            }
            catch (HandlebarsException ex)
            {
                // Only HandlebarsException is wrapped; other exceptions, such as a FormatException
                // thrown by a helper, pass through unchanged.
                throw new InvalidOperationException($"Template rendering failed: {ex.Message}", ex);
            }
        }

        public async System.Threading.Tasks.Task<string> RenderAsync(string template, object model)
        {
            // Handlebars.NET doesn't have async rendering, so we'll use Task.Run for consistency
            return await System.Threading.Tasks.Task.Run(() => this.Render(template, model));
        }

        /// <summary>
        /// Returns true with an empty error on success; on failure returns false and a message
        /// whose prefix names the kind of exception caught.
        /// </summary>
        public bool ValidateTemplate(string template, out string error)
        {
            error = string.Empty;

            if (string.IsNullOrEmpty(template))
            {
                // Matches Render, which returns an empty string for such input.
                return true; // Empty templates are valid
            }

            try
            {
                var compiledTemplate = this.handlebars.Compile(template);
                
                // Test compilation with empty data
                // Compiling alone does not run helpers, so the template is also executed once with
                // an empty object to surface runtime failures; helpers then see missing values as
                // null or undefined and take their no-input paths.
                compiledTemplate(new { });
                
                return true;
            }
            catch (HandlebarsCompilerException ex)
            {
                // The specific catches come before the general one, so their labels win for the
                // exception types they name.
                error = $"Compilation error: {ex.Message}";
                return false;
            }
            catch (HandlebarsRuntimeException ex)
            {
                error = $"Runtime error: {ex.Message}";
                return false;
            }
            catch (Exception ex)
            {
                // Catches anything else, including exceptions thrown by helpers during the test
                // run, so validation itself does not throw.
                error = $"Unexpected error: {ex.Message}";
                return false;
            }
        }
    }
}
