// Stand-in for the JumpList package's automatic destinations reader (not served): a jump list file that the run
// gives holds one entry a line, "<last modified, ISO 8601><TAB><full path>".
using System.Globalization;

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile)
        {
            SourceFile = sourceFile;
            DestListEntries = File.ReadAllLines(sourceFile)
                .Select(line => line.Split('\t', 2))
                .Where(parts => parts.Length == 2)
                .Select(parts => new DestListEntry(parts[1].Trim(), DateTimeOffset.Parse(parts[0], CultureInfo.InvariantCulture)))
                .ToArray();
        }

        public string SourceFile { get; }

        public IReadOnlyList<DestListEntry> DestListEntries { get; }
    }

    public record DestListEntry(string Path, DateTimeOffset LastModified);
}
