/*
 * Appends the suffix and then counts up until nothing exists there. For example, "a" with ".bak"
 * tries "a.bak", then "a.bak1", "a.bak2" and so on.
 */
namespace Mtc.Helpers
{
    public static class PathGenerator
    {
        public static string GetNextFreeFilePath(string path, string suffix)
        {
            var candidate = path + suffix;
            for (var i = 1; File.Exists(candidate) || Directory.Exists(candidate); i++)
            {
                candidate = path + suffix + i;
            }

            return candidate;
        }
    }
}
