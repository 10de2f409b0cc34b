using System.IO;

namespace Plugins.BluebeamRevu
{
    public partial class BluebeamRevuRetriever
    {
        // "Bluebeam Revu x64 - [Plan_A.pdf] *": the document's name without its extension
        private const string DocumentNameRegexPattern = @"^Bluebeam Revu[^-\[]*-\s*\[?(.+?)(?i:\.pdf)?\]?\s*\*?\s*$";

        // "Plan_A.pdf * - Bluebeam Revu x64"
        private const string DocumentNameRegexPatternAlt = @"^(.+?)(?i:\.pdf)?\s*\*?\s+-\s+Bluebeam Revu";

        private const string RevuDocumentType = "Document";

        private const string RecentFilesFileName = "RecentFiles.bin";

        // the settings folder under the roaming application data, followed by the product's major version
        private static readonly string RevuFolderPrefix = Path.Combine("Bluebeam Software", "Revu") + Path.DirectorySeparatorChar;
    }
}
