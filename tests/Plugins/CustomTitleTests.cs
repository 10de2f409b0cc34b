/*
 * Tests the CustomTitle plugin, whose rules file holds lines of tab-separated fields: a process
 * name, a title pattern, and optionally a second pattern and replacement texts. Start writes the
 * given rules into the host's content folder. Other tests cover the default file, moving an old
 * title_rules.json out of the data folder, reloading after the file changes, and full paths taken
 * from jump lists.
 */
using Finkit.ManicTime.Shared.AppSettings;
using Plugins.CustomTitle;

namespace Tests.Plugins;

public class CustomTitleTests
{
    /// <summary>
    /// Joins the lines with the platform newline and ends with one more.
    /// </summary>
    private static string Rules(params string[] lines) => string.Join(Environment.NewLine, lines) + Environment.NewLine;

    /// <summary>
    /// Passes a callback that receives the content folder path and writes the rules file there.
    /// </summary>
    private static PluginTestHost Start(string rules, DynamicSettings settings = null)
        => new(typeof(CustomTitleRetreiver).Assembly, settings,
            content => File.WriteAllText(Path.Combine(content, CustomTitlePlugin.LocalRulesFileName), rules));

    [Fact]
    public void The_start_writes_the_default_rules_file_and_moves_an_old_one_into_its_place()
    {
        using (var fresh = new PluginTestHost(typeof(CustomTitleRetreiver).Assembly))
        {
            var written = File.ReadAllText(Path.Combine(fresh.ContentDir, CustomTitlePlugin.LocalRulesFileName));
            // Every non-empty line of the default file starts with the comment indicator, so it
            // defines no rules and notepad gets no document.
            Assert.All(written.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries), line => Assert.StartsWith(CustomTitleFileWatcher.CommentIndicator, line));
            Assert.Null(fresh.Document("notepad", "a.txt - Notepad"));
        }

        // The old file sits in the folder named by the dataDir setting; on start it must reach the
        // content folder unchanged.
        var oldRules = Rules("notepad\t^(.+) - Notepad$");
        var dataDir = Path.Combine(Path.GetTempPath(), "custom-title-" + Guid.NewGuid());
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(Path.Combine(dataDir, "title_rules.json"), oldRules);
        using var migrated = new PluginTestHost(typeof(CustomTitleRetreiver).Assembly, new DynamicSettings().Update("dataDir", dataDir));

        Assert.Equal(oldRules, File.ReadAllText(Path.Combine(migrated.ContentDir, CustomTitlePlugin.LocalRulesFileName)));
        // The file is moved, not copied, so none is left in the data folder.
        Assert.False(File.Exists(Path.Combine(dataDir, "title_rules.json")));
        Assert.Equal("a.txt", migrated.Document("notepad", "a.txt - Notepad")?.DocumentName);
        Directory.Delete(dataDir, true);
    }

    [Fact]
    public void The_first_matching_rule_of_the_process_names_the_document()
    {
        // The comment line is skipped. For WORD the second rule is the first whose pattern
        // matches, since the title is not Draft - Word, so the last rule is never reached.
        using var host = Start(Rules(
            "# comment\tline",
            "word\t^Draft - Word$",
            "word\t^(.+?)(?:\\.docx)? - Word$\t^(.+) - Word$",
            "word\t^(.+) - Word$"));

        // Process names match regardless of case.
        var document = host.Document("WORD", "Report.docx - Word");

        // The first pattern gives the group, with the lazy capture dropping .docx; the second
        // pattern gives the name; the type is Project.
        Assert.Equal(("Report", "Report.docx", "Project"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        Assert.Null(host.Document("excel", "Report.docx - Word"));
    }

    [Fact]
    public void Rule_branches_replacements_groups_and_malformed_lines()
    {
        // The two malformed lines must be ignored without stopping the rest from loading.
        using var host = Start(Rules(
            "malformed line without tabs",
            "\tno process name",
            "app\t^Customer (\\w+) / Case (\\d+)$\t^Customer \\w+ / Case (\\d+)$\tClient $1\tCase #$1",
            "tool\t^(?:x(\\d+)|y(\\w+)) - Tool$",
            "tool\t^(.+) - Tool$"));

        // The first pattern captures Acme for the group replacement Client $1, and the second
        // captures 42 for the name replacement Case #$1.
        var replaced = host.Document("app", "Customer Acme / Case 42");
        Assert.Equal(("Client Acme", "Case #42"), (replaced.DocumentGroupName, replaced.DocumentName));
        // Only the y branch matched, so group 1 is empty and the group comes from group 2, abc.
        Assert.Equal("abc", host.Document("tool", "yabc - Tool")?.DocumentGroupName);
        // other matches neither branch of the first tool rule, so it falls through to the next
        // rule.
        Assert.Equal("other", host.Document("tool", "other - Tool")?.DocumentName);
        // A title that no rule of the process matches gives null.
        Assert.Null(host.Document("app", "Something else"));
    }

    [Fact]
    public void Editing_the_local_rules_file_changes_the_answers_without_a_restart()
    {
        using var host = Start(Rules("notepad\t^(.+) - Notepad$"));
        Assert.Null(host.Document("code", "main.cs - Code"));

        File.WriteAllText(Path.Combine(host.ContentDir, CustomTitlePlugin.LocalRulesFileName), Rules("code\t^(.+) - Code$"));

        // The reload is picked up in the background, so the test polls every 100 ms for up to 10
        // seconds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (host.Document("code", "main.cs - Code") == null && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(100);
        }

        Assert.Equal("main.cs", host.Document("code", "main.cs - Code")?.DocumentName);
        // The reload replaces the rules, so the old notepad rule no longer applies.
        Assert.Null(host.Document("notepad", "b.txt - Notepad"));
    }

    [Fact]
    public void With_jump_list_names_on_the_document_is_the_full_path_the_jump_lists_hold()
    {
        var appData = Directory.CreateTempSubdirectory("jumplists-").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Points the application data lookup at a temporary folder that holds the jump list file.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        try
        {
            var jumpLists = Path.Combine(appData, "Microsoft", "Windows", "Recent", "AutomaticDestinations");
            Directory.CreateDirectory(jumpLists);
            // Each line is a timestamp, a tab and a path; two of the paths end in Report.docx.
            File.WriteAllLines(Path.Combine(jumpLists, "app.automaticDestinations-ms"), new[]
            {
                "2024-01-01T10:00:00Z\t" + Path.Combine("old", "Report.docx"),
                "2024-03-01T10:00:00Z\t" + Path.Combine("work", "Report.docx"),
                "2024-02-01T10:00:00Z\t" + Path.Combine("work", "Notes.docx")
            });
            using var host = Start(Rules("word\t^(.+) - Word$"), new DynamicSettings().Update("enable_jumplist_file_names", true));

            // Of the two Report.docx paths, the one with the later timestamp, March, is chosen.
            Assert.Equal(Path.Combine("work", "Report.docx"), host.Document("word", "Report.docx - Word")?.DocumentName);
            // A name absent from the jump lists keeps the title's capture as it is.
            Assert.Equal("Unknown.docx", host.Document("word", "Unknown.docx - Word")?.DocumentName);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(appData, true);
        }
    }
}
