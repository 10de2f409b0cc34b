/*
 * Tests BluebeamRevuRetriever against recent-file lists written into a temporary folder that
 * XDG_CONFIG_HOME points to for the test's lifetime. WriteRecentFiles writes a RecentFiles.bin
 * under a version folder. Each test then asks the host for a document by process name, window
 * title and version, and expects the full path of the recent entry whose file name the title
 * mentions. Dispose restores the variable, disposes the host and deletes the folder.
 */
using Plugins.BluebeamRevu;

namespace Tests.Plugins;

public class BluebeamRevuTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the host is created before
    /// XDG_CONFIG_HOME is changed.
    /// </summary>
    private readonly string _appData = Directory.CreateTempSubdirectory("revu-").FullName;
    /// <summary>
    /// Saved so that Dispose can put the variable back.
    /// </summary>
    private readonly string _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly PluginTestHost _host = new(typeof(BluebeamRevuRetriever).Assembly);

    public BluebeamRevuTests()
    {
        // the roaming application data folder on this machine
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
    }

    [Fact]
    public void A_title_naming_a_recent_file_gives_its_full_path()
    {
        WriteRecentFiles(21,
            ("plans", "Site_Plan.pdf", new DateTime(2024, 1, 1)),
            ("specs", "Specification.pdf", new DateTime(2024, 2, 1)));

        // The third argument is the version, which picks the folder whose list is read.
        var document = _host.Document("BluebeamRevu.exe", "Bluebeam Revu x64 - [Site_Plan.pdf]", 21);

        Assert.Equal(("Site_Plan.pdf", Path.Combine("plans", "Site_Plan.pdf"), "Document"),
            (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        // A different process name, and a title that puts the file name first with a trailing
        // marker, also match.
        Assert.Equal(Path.Combine("specs", "Specification.pdf"), _host.Document("BluebeamRevuX64.exe", "Specification.pdf * - Bluebeam Revu x64", 21)?.DocumentName);
    }

    [Fact]
    public void The_newest_entry_of_a_name_wins_and_others_give_none()
    {
        WriteRecentFiles(20,
            ("old", "Plan.pdf", new DateTime(2023, 1, 1)),
            ("new", "Plan.pdf", new DateTime(2024, 1, 1)),
            ("older", "Plan.pdf", new DateTime(2022, 1, 1)));

        // Three entries share the name; the one with the latest write time, 2024, wins even though
        // it is not first or last in the file.
        Assert.Equal(Path.Combine("new", "Plan.pdf"), _host.Document("BluebeamRevu.exe", "Bluebeam Revu - Plan.pdf", 20)?.DocumentName);
        // An unknown name, version 19 with no list, no version, another process, and a title that
        // names no file all give null.
        Assert.Null(_host.Document("BluebeamRevu.exe", "Bluebeam Revu - Unknown.pdf", 20));
        Assert.Null(_host.Document("BluebeamRevu.exe", "Bluebeam Revu - Plan.pdf", 19));
        Assert.Null(_host.Document("BluebeamRevu.exe", "Bluebeam Revu - Plan.pdf"));
        Assert.Null(_host.Document("Acrobat.exe", "Bluebeam Revu - Plan.pdf", 20));
        Assert.Null(_host.Document("BluebeamRevu.exe", "Start Page", 20));
    }

    /// <summary>
    /// Writes the layout the retriever reads: a uint, a long and the entry count, then for each
    /// entry a long, a bool, the folder and the file name as length-prefixed strings, the write
    /// time, an int and two more strings.
    /// </summary>
    private void WriteRecentFiles(int version, params (string Folder, string FileName, DateTime LastWrite)[] documents)
    {
        // The version number is the last folder name, e.g. 21 for version 21.
        var folder = Path.Combine(_appData, "Bluebeam Software", "Revu", version.ToString());
        Directory.CreateDirectory(folder);
        using var writer = new BinaryWriter(File.Create(Path.Combine(folder, "RecentFiles.bin")));
        writer.Write(1u);
        writer.Write(0L);
        writer.Write((uint)documents.Length);
        foreach (var (documentFolder, fileName, lastWrite) in documents)
        {
            writer.Write(0L);
            writer.Write(false);
            writer.Write(documentFolder);
            writer.Write(fileName);
            // The write time is stored as ticks, which the newest-entry test depends on.
            writer.Write(lastWrite.Ticks);
            writer.Write(1);
            writer.Write("author");
            writer.Write("label ");
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        _host.Dispose();
        Directory.Delete(_appData, true);
    }
}
