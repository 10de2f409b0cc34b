/*
 * Tests the Windows Media Player retriever against a fake automation tree registered under one
 * fixed window handle. ShowPlayer builds Window, Pane, then a Text element and a middle element
 * holding an Edit whose name is the position. Dispose unregisters the window and disposes the
 * host, so trees do not carry over between tests.
 */
using ManicTime.Client.Plugins.WindowsMediaPlayer;
using UIAComWrapper;

namespace Tests.Plugins;

public class WindowsMediaPlayerTests : IDisposable
{
    private const nint Player = 4242;
    private readonly PluginTestHost _host = new(typeof(WindowsMediaPlayerRetreiver).Assembly);

    /// <summary>
    /// The middle control type selects the path: Group matches version 12, and Custom matches
    /// version 5.
    /// </summary>
    private static void ShowPlayer(ControlType middle, string position)
        => AutomationElement.RegisterWindow(Player, new AutomationElement(ControlType.Window, null,
            new AutomationElement(ControlType.Pane, null,
                new AutomationElement(ControlType.Text, "Now playing"),
                new AutomationElement(middle, null, new AutomationElement(ControlType.Edit, position)))));

    [Fact]
    public void Version_6_and_later_reads_the_position_through_pane_group_edit()
    {
        ShowPlayer(ControlType.Group, "01:23");

        var document = _host.Document("wmplayer", "Windows Media Player", 12, handle: Player);

        // The position text serves as both group name and document name.
        Assert.Equal(("01:23", "01:23", "Media playing"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        // Exactly one result is both non-null and tagged with this retriever.
        Assert.Single(_host.Host.GetDocuments(new() { ProcessName = "wmplayer", ProductMajorPart = 12, WindowHandle = Player }), d => d.Document != null && d.Retriever == nameof(WindowsMediaPlayerRetreiver));
    }

    [Fact]
    public void Versions_before_6_read_the_position_through_pane_custom_edit()
    {
        ShowPlayer(ControlType.Custom, "00:05:10");

        // The mixed-case process name still matches.
        Assert.Equal("00:05:10", _host.Document("WMPlayer", "Windows Media Player", 5, handle: Player)?.DocumentName);
        // The Custom tree is ignored at version 12, which reads only the Group path.
        Assert.Null(_host.Document("wmplayer", "Windows Media Player", 12, handle: Player));
    }

    [Fact]
    public void A_text_that_is_no_time_a_broken_path_or_another_process_gives_none()
    {
        // A name that is not a time yields no document.
        ShowPlayer(ControlType.Group, "Song title");
        Assert.Null(_host.Document("wmplayer", "Windows Media Player", 12, handle: Player));

        ShowPlayer(ControlType.Group, "01:23");
        Assert.Null(_host.Document("vlc", "Windows Media Player", 12, handle: Player));
        // Handle 4243 has no registered tree.
        Assert.Null(_host.Document("wmplayer", "Windows Media Player", 12, handle: Player + 1));

        // A Pane with no children breaks the path.
        AutomationElement.RegisterWindow(Player, new AutomationElement(ControlType.Window, null, new AutomationElement(ControlType.Pane)));
        Assert.Null(_host.Document("wmplayer", "Windows Media Player", 12, handle: Player));
    }

    public void Dispose()
    {
        AutomationElement.UnregisterWindow(Player);
        _host.Dispose();
    }
}
