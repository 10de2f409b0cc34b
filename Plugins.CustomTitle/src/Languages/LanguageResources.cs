/*
 * Holds one text constant, Project.
 */
namespace Plugins.Languages
{
    internal static class LanguageResources
    {
        public const string Project = "Project";
    }
}
