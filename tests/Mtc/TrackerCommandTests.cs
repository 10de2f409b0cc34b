/*
 * Drives addtag, the stopwatch commands and export against a TrackerStandIn started in each test,
 * checking what the tracker received and what the command printed. Errors raised on the tracker
 * side must come back as Error results carrying the command's own prefix. A run with no tracker
 * started must fail with the connection message.
 */
using Finkit.ManicTime.Tracker.Main;
using Mtc.Commands;

namespace Tests.Mtc;

public class TrackerCommandTests
{
    [Fact]
    public void Addtag_sends_the_tag_to_the_tracker()
    {
        using var host = new MtcHost();
        // Started before any command runs; using declarations dispose in reverse order, so the
        // tracker is disposed before the host.
        using var tracker = new TrackerStandIn().Start();

        // /st and /et are local times, /t is the comma-separated tag combination and /n the notes.
        var result = host.Run("addtag", "/st:2023-11-15T12:00:00", "/et:2023-11-15T13:00:00", "/t:Client,Project,Task", "/n:Notes");

        Assert.Equal(CommandResultStatusCodes.Success, result.StatusCode);
        var tag = Assert.Single(tracker.Tags);
        Assert.Equal(("Client,Project,Task", "Notes"), (tag.TagCombination, tag.Notes));
        // StartTime is compared in local time, matching the local-time /st argument.
        Assert.Equal(new DateTime(2023, 11, 15, 12, 0, 0), tag.StartTime.LocalDateTime);
        // 12:00 to 13:00 gives a span of exactly one hour.
        Assert.Equal(TimeSpan.FromHours(1), tag.EndTime - tag.StartTime);
    }

    [Fact]
    public void Startstopwatch_getstopwatch_and_stopstopwatch_drive_the_trackers_stopwatch()
    {
        using var host = new MtcHost();
        using var tracker = new TrackerStandIn().Start();

        host.Run("getstopwatch");
        Assert.Equal("No stopwatch is running", host.Text);

        // Timer mode with a /d duration; the later getstopwatch output must report mode Timer.
        Assert.Equal(CommandResultStatusCodes.Success, host.Run("startstopwatch", "/t:Client,Task", "/n:Call", "/m:timer", "/d:180").StatusCode);
        host.Run("getstopwatch");
        // getstopwatch prints five lines; the duration is matched loosely because the stopwatch
        // keeps running between the calls.
        Assert.Matches("^tagCombination: Client,Task\nnotes: Call\nduration: 00:00:\\d\\d\\.\\d+\nmode: Timer\nstatus: running$", host.Text);

        Assert.Equal(CommandResultStatusCodes.Success, host.Run("stopstopwatch").StatusCode);
        // Stopping records the stopwatch as one tag on the tracker.
        Assert.Equal("Client,Task", Assert.Single(tracker.Tags).TagCombination);
        host.Run("getstopwatch");
        Assert.Equal("No stopwatch is running", host.Text);

        // /tl reuses the last tag combination and notes; with no /m the mode is the plain
        // stopwatch.
        Assert.Equal(CommandResultStatusCodes.Success, host.Run("startstopwatch", "/tl").StatusCode);
        host.Run("getstopwatch");
        Assert.Contains("tagCombination: Client,Task\nnotes: Call", host.Text);
        Assert.Contains("mode: Stopwatch", host.Text);
    }

    [Fact]
    public void Tracker_errors_come_back_as_the_commands_error_lines()
    {
        using var host = new MtcHost();
        using var tracker = new TrackerStandIn().Start();

        // Each call below breaks one tracker rule: stopping with nothing running, /tl with no tag
        // used yet, a duration without timer mode, and an end time before the start time.
        Assert.Equal(CommandResultStatusCodes.Error, host.Run("stopstopwatch").StatusCode);
        Assert.StartsWith("Error stopping stopwatch: No stopwatch is running.", host.Text);
        Assert.Equal(CommandResultStatusCodes.Error, host.Run("startstopwatch", "/tl").StatusCode);
        Assert.StartsWith("Error starting stopwatch: There is no last used tag.", host.Text);
        Assert.Equal(CommandResultStatusCodes.Error, host.Run("startstopwatch", "/t:a", "/d:60").StatusCode);
        Assert.StartsWith("Error starting stopwatch: Timer duration is only supported", host.Text);
        Assert.Equal(CommandResultStatusCodes.Error, host.Run("addtag", "/st:2023-11-15T13:00:00", "/et:2023-11-15T12:00:00", "/t:a").StatusCode);
        Assert.StartsWith("Error adding tag: End time must be after start time.", host.Text);
    }

    [Fact]
    public void Export_writes_the_tags_of_the_chosen_dates_to_csv()
    {
        using var host = new MtcHost();
        using var tracker = new TrackerStandIn().Start();
        // One tag falls inside the January range and one in February, which the date filter must
        // drop.
        host.Run("addtag", "/st:2017-01-01T09:00:00", "/et:2017-01-01T10:30:00", "/t:Client,Project", "/n:In range");
        host.Run("addtag", "/st:2017-02-01T09:00:00", "/et:2017-02-01T10:00:00", "/t:Other");
        var file = Path.Combine(host.Root, "tags.csv");

        // /fd and /td bound the export by date and accept an unpadded month and day.
        var result = host.Run("export", "ManicTime/Tags", file, "/fd:2017-1-1", "/td:2017-1-31");

        Assert.Equal(CommandResultStatusCodes.Success, result.StatusCode);
        // Progress output must end at 100% once the export finishes.
        Assert.EndsWith("100%", host.Text);
        // The header line, then only the January tag: its name is quoted because it contains a
        // comma, and its duration 01:30:00 is the end time minus the start time.
        Assert.Equal(
            new[] { "Name,Start,End,Duration,Notes", "\"Client,Project\",2017-01-01 09:00:00,2017-01-01 10:30:00,01:30:00,In range" },
            File.ReadAllLines(file));
    }

    /// <summary>
    /// Both rows expect an Error with the export prefix: one for an unknown timeline, and one for
    /// /excel because only CSV is written.
    /// </summary>
    [Theory]
    [InlineData("ManicTime/Applications", "Timeline 'ManicTime/Applications' not found.")]
    [InlineData("ManicTime/Tags", "Only CSV export is supported.", "/excel")]
    public void Export_of_what_the_tracker_cannot_write_is_a_handler_error(string schema, string error, params string[] options)
    {
        using var host = new MtcHost();
        using var tracker = new TrackerStandIn().Start();

        // Extra options go after the schema and the output path.
        var result = host.Run(new[] { "export", schema, Path.Combine(host.Root, "out.csv") }.Concat(options).ToArray());

        Assert.Equal(CommandResultStatusCodes.Error, result.StatusCode);
        Assert.StartsWith("Error exporting timeline: " + error, host.Text);
    }

    [Fact]
    public void Without_a_tracker_the_connect_times_out()
    {
        using var host = new MtcHost();

        // No tracker is started, so the connection attempt must give up, and the fixed message is
        // the only output.
        var result = host.Run("export", "ManicTime/Tags", "out.csv");

        Assert.Equal(CommandResultStatusCodes.Error, result.StatusCode);
        Assert.Equal("Unable to establish connection with ManicTime Tracker. Export command requires ManicTime Tracker to be running.", host.Text);
    }
}
