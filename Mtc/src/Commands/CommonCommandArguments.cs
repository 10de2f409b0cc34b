/*
 * Parses the options that every command shares, by prefix: "/d:" database directory, "/t:"
 * temporary directory, "/c:" shell command, "/ca:" its arguments, and "/w:" process ids. Arguments
 * with other prefixes are ignored. When a prefix repeats, the last one wins.
 */
namespace Mtc.Commands
{
    public class CommonCommandArguments
    {
        public static readonly string[] CommonStartsWithArguments = { "/d:", "/t:", "/c:", "/ca:", "/w:" };

        public CommonCommandArguments(string[] args)
        {
            foreach (var arg in args)
            {
                // The prefix match is case-sensitive.
                if (arg.StartsWith("/d:"))
                {
                    DatabaseDirectory = GetArgumentValue(arg);
                }
                else if (arg.StartsWith("/t:"))
                {
                    TemporaryDirectory = GetArgumentValue(arg);
                }
                else if (arg.StartsWith("/c:"))
                {
                    ShellCommand = GetArgumentValue(arg);
                }
                else if (arg.StartsWith("/ca:"))
                {
                    ShellCommandArguments = GetArgumentValue(arg);
                }
                else if (arg.StartsWith("/w:"))
                {
                    // Example: "/w:12, x,34" gives [12, 34]. Entries that do not parse are
                    // dropped, and an empty value gives an empty array.
                    ProcessIds = (GetArgumentValue(arg) ?? "")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(id => int.TryParse(id, out var processId) ? processId : (int?)null)
                        .Where(id => id.HasValue)
                        .Select(id => id.Value)
                        .ToArray();
                }
            }
        }

        public string DatabaseDirectory { get; }

        public string TemporaryDirectory { get; }

        public string ShellCommand { get; }

        public string ShellCommandArguments { get; }

        public int[] ProcessIds { get; } = Array.Empty<int>();

        private static string GetArgumentValue(string arg)
        {
            // The split is at the first colon, so "/d:C:\data" gives "C:\data". A value that is
            // blank after trimming becomes null.
            var splitter = arg.IndexOf(':');
            var value = arg.Substring(splitter + 1).Trim();
            return value == string.Empty ? null : value;
        }
    }
}
