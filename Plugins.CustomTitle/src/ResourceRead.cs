/*
 * Reads the default title rules text from the assembly's embedded resource and converts its line
 * endings to the current platform's newline. If the resource is missing, the stream is null and
 * the StreamReader constructor throws.
 */
using System.IO;

namespace Plugins.CustomTitle
{
    internal static class ResourceRead
    {
        private const string TitleRulesResourceName = "Plugins.CustomTitle.TitleRules.txt";

        /// <summary>The default rules file: comments that explain the format.</summary>
        public static string TitleRulesContent()
        {
            using var stream = typeof(ResourceRead).Assembly.GetManifestResourceStream(TitleRulesResourceName)!;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd().ReplaceLineEndings();
        }
    }
}
