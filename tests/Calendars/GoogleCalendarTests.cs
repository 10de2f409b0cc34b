/*
 * Checks the Google Calendar plug-in through a PluginTestHost whose content folder gets a stored
 * token through prepareContent. The constructor writes one events fixture, holding a colour table
 * and three calendars, and points GOOGLE_CALENDAR_FILE at it. Load writes timeline properties that
 * name the token key and two of the calendars, creates the timeline, and reads Day through either
 * the day view or the fetcher. Dispose clears the variable, disposes the host and deletes the
 * temporary folder.
 */
using System.Text.Json;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Tests.Plugins;

namespace Tests.Calendars;

public class GoogleCalendarTests : IDisposable
{
    private static readonly DateTime Day = new(2024, 1, 1);
    private readonly PluginTestHost _host;
    private readonly string _files = Directory.CreateTempSubdirectory("google-").FullName;

    public GoogleCalendarTests()
    {
        // a signed-in user's token, as the wizard's sign-in leaves it in the plug-in's content folder
        _host = new PluginTestHost(typeof(GoogleCalendarPlugin).Assembly, prepareContent: content => File.WriteAllText(
            Path.Combine(content, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user-1"),
            JsonSerializer.Serialize(new { access_token = "access", token_type = "Bearer", expires_in = 3600, refresh_token = "refresh", IssuedUtc = DateTime.UtcNow })));
        var events = Path.Combine(_files, "events.json");
        File.WriteAllText(events, JsonSerializer.Serialize(new
        {
            colors = new Dictionary<string, object> { ["7"] = new { background = "#A4BDFC", foreground = "#1D1D1D" } },
            calendars = new object[]
            {
                new
                {
                    // "primary" has only a colorId, so its colour comes from the colours table:
                    // "7" gives background #A4BDFC, asserted as 0xA4BDFC. "team" names its
                    // background directly.
                    id = "primary", summary = "Me", colorId = "7", events = new object[]
                    {
                        Event("1", "Review", Day.AddHours(10), Day.AddHours(11), location: "Office"),
                        new { id = "2", summary = "Trip", start = "2024-01-01", end = "2024-01-02" },
                        Event("3", "Late call", Day.AddHours(23.5), Day.AddHours(24.5)),
                        Event("4", "Tomorrow", Day.AddHours(34), Day.AddHours(35))
                    }
                },
                new { id = "team", summary = "Team", backgroundColor = "#16A765", events = new[] { Event("5", "Planning", Day.AddHours(14), Day.AddHours(15)) } },
                new { id = "hidden", summary = "Hidden", backgroundColor = "#000000", events = new[] { Event("6", "Secret", Day.AddHours(8), Day.AddHours(9)) } }
            }
        }));
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_FILE", events);
    }

    /// <summary>
    /// Day.AddHours values have Kind Unspecified, which DateTimeOffset reads as local time. The "o"
    /// format therefore writes them with the local offset, for example 2024-01-01T10:00:00 followed
    /// by that offset.
    /// </summary>
    private static object Event(string id, string summary, DateTime start, DateTime end, string location = null)
        => new { id, summary, location, start = new DateTimeOffset(start).ToString("o"), end = new DateTimeOffset(end).ToString("o") };

    private Activity[] Load(bool fetch)
    {
        var properties = Path.Combine(_files, "timeline.json");
        // TimelineKey "user-1" matches the suffix of the token file written in the constructor.
        File.WriteAllText(properties, JsonSerializer.Serialize(new { TimelineKey = "user-1", CalendarsToShow = new[] { "primary", "team" } }));
        var timeline = _host.Host.CreateTimeline(properties);
        return (fetch ? _host.Host.FetchActivities(timeline, Day, Day) : _host.Host.LoadDayView(timeline, Day, Day)).OrderBy(a => a.StartTime).ToArray();
    }

    [Fact]
    public void The_plugin_registers_its_timeline_type_loader_fetcher_and_wizard()
    {
        var registry = _host.Host.Registry;

        Assert.IsType<GoogleCalendarTimeline>(registry.TimelineFactories[GoogleCalendarPlugin.TimelineTypeName]());
        Assert.IsType<GoogleCalendarDayViewLoader>(registry.DayViewLoaders[GoogleCalendarPlugin.TimelineTypeName]);
        Assert.IsType<GoogleCalendarActivityFetcher>(registry.ActivityFetchers[GoogleCalendarPlugin.TimelineTypeName]);
        Assert.True(registry.AddTimelineViewModelFactories.ContainsKey(GoogleCalendarPlugin.TimelineTypeName));
        Assert.Equal(GoogleCalendarPlugin.SourceTypeName, registry.TimelineTypes[GoogleCalendarPlugin.TimelineTypeName].TimelineTypeSource.MasterPluginGuid);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void The_chosen_calendars_events_of_the_day_come_a_group_each_clipped_to_the_day(bool fetch)
    {
        var activities = Load(fetch);

        // Sorted by start: Trip at 00:00, Review at 10:00, Planning at 14:00, Late call at 23:30.
        // "Tomorrow" (10:00 the next day) and the hidden "Secret" are left out, and a location is
        // appended in parentheses.
        Assert.Equal(new[] { "Trip", "Review (Office)", "Planning", "Late call" }, activities.Select(a => a.DisplayName));
        Assert.Equal((Day, Day.AddDays(1), false), (activities[0].StartTime.DateTime, activities[0].EndTime.DateTime, activities[0].IsActive));
        Assert.Equal(("Me", 0xA4BDFC), (activities[1].Group.DisplayName, activities[1].Group.Color));
        Assert.Equal(("Team", 0x16A765), (activities[2].Group.DisplayName, activities[2].Group.Color));
        // Late call runs until 00:30 the next day but ends at midnight at the end of Day.
        Assert.Equal((Day.AddHours(23.5), Day.AddDays(1)), (activities[3].StartTime.DateTime, activities[3].EndTime.DateTime));
    }

    public void Dispose()
    {
        // Cleared so the fixture path doesn't reach later tests.
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_FILE", null);
        _host.Dispose();
        Directory.Delete(_files, true);
    }
}
