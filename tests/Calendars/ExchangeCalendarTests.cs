/*
 * Checks the Exchange calendar plug-in end to end through a PluginTestHost built from the
 * plug-in's assembly. Each test writes JSON fixtures into its own temporary folder and sets
 * GRAPH_CALENDAR_FILE or EWS_CALENDAR_FILE to a fixture's path. It then turns a timeline
 * properties file into a timeline and either loads the day view or fetches activities for the
 * single day Day, sorted by start time. Dispose clears both variables, disposes the host and
 * deletes the folder. xUnit builds a new instance, and with it a new host and folder, for each
 * test.
 */
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Tests.Plugins;

namespace Tests.Calendars;

public class ExchangeCalendarTests : IDisposable
{
    private const string TypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
    private static readonly DateTime Day = new(2024, 1, 1);
    private readonly PluginTestHost _host = new(typeof(ExchangeCalendarPlugin).Assembly);
    private readonly string _files = Directory.CreateTempSubdirectory("exchange-").FullName;

    /// <summary>
    /// Shapes one event as Graph-style JSON. Start and end carry the local zone's id, so
    /// Day.AddHours(9) means nine in the morning local time. A missing location or category list is
    /// written as null.
    /// </summary>
    private static object Item(string id, string subject, DateTime start, DateTime end, bool allDay = false, string location = null, string[] categories = null)
        => new
        {
            id, subject, isAllDay = allDay, categories,
            location = location == null ? null : new { displayName = location },
            start = new { dateTime = start, timeZone = TimeZoneInfo.Local.Id },
            end = new { dateTime = end, timeZone = TimeZoneInfo.Local.Id }
        };

    private string File(string name, object content)
    {
        var path = Path.Combine(_files, name);
        System.IO.File.WriteAllText(path, JsonSerializer.Serialize(content));
        return path;
    }

    private void UseMailbox()
    {
        // The mailbox has two calendars, and only "work" is marked default; "home" has no colour.
        // Items 3 and 5 lie wholly outside Day, and item 4 runs from 23:00 to 01:00, so the tests
        // see both the day filter and clipping at midnight.
        Environment.SetEnvironmentVariable("GRAPH_CALENDAR_FILE", File("graph.json", new
        {
            accessToken = "token",
            timeZone = TimeZoneInfo.Local.Id,
            calendars = new object[]
            {
                new
                {
                    id = "work", name = "Work", color = "#4080FF", isDefault = true, items = new[]
                    {
                        Item("1", "Standup", Day.AddHours(9), Day.AddHours(9.25), location: "Room 1", categories: new[] { "Team", "Daily" }),
                        Item("2", "Holiday", Day, Day.AddDays(1), allDay: true),
                        Item("3", "Other holiday", Day.AddDays(1), Day.AddDays(2), allDay: true),
                        Item("4", "Late", Day.AddHours(23), Day.AddHours(25)),
                        Item("5", "Yesterday", Day.AddHours(-3), Day.AddHours(-1))
                    }
                },
                new { id = "home", name = "Home", color = (string)null, isDefault = false, items = new[] { Item("6", "Dentist", Day.AddHours(15), Day.AddHours(16)) } }
            }
        }));
    }

    private Activity[] Load(object timelineProperties, bool fetch = false)
    {
        var timeline = _host.Host.CreateTimeline(File("timeline.json", timelineProperties));
        // Day is passed as both bounds, so the call covers that one day. The result is sorted
        // because the assertions compare activities by position.
        return (fetch ? _host.Host.FetchActivities(timeline, Day, Day) : _host.Host.LoadDayView(timeline, Day, Day)).OrderBy(a => a.StartTime).ToArray();
    }

    /// <summary>
    /// Properties of a signed-in Graph timeline whose token validity ends far in the future. Called
    /// with no arguments, it gives an empty calendar list, which the fetch test uses to reach the
    /// default calendar.
    /// </summary>
    private static object SignedIn(params string[] calendars)
        => new { AccessToken = "token", ValidUntilUtc = "2099-01-01T00:00:00Z", SerializedTokenCache = Array.Empty<int>(), SelectedCalendars = calendars };

    [Fact]
    public void The_plugin_registers_its_timeline_wizard_loader_fetcher_and_source()
    {
        var registry = _host.Host.Registry;

        Assert.IsType<ExchangeCalendarTimeline>(registry.Create("ExchangeCalendar", "ExchangeCalendar"));
        Assert.IsType<SingleGroupActivity>(registry.EntityFactories[TypeName]());
        Assert.IsType<ExchangeCalendarDayViewLoader>(registry.DayViewLoaders[TypeName]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(registry.ActivityFetchers[TypeName]);
        Assert.True(registry.AddTimelineViewModelFactories.ContainsKey(TypeName));
        Assert.True(registry.TimelineTypes[TypeName].AllowMultipleInstances);
        Assert.Equal("help-add-exchange-timeline", registry.SourceTypes[ExchangeCalendarLoaderPluginConstants.SourceTypeName].HelpTopic);
    }

    [Fact]
    public void The_day_view_shows_the_selected_calendars_events_of_the_day_a_group_each()
    {
        UseMailbox();

        var activities = Load(SignedIn("work", "home"));

        // Of the six items, "Other holiday" (starts at Day+1) and "Yesterday" (ends at 23:00 the
        // day before) drop out. The rest come in start order (00:00, 09:00, 15:00, 23:00), with
        // the location and the comma-joined categories added to the name.
        Assert.Equal(new[] { "Holiday", "Standup (Location: 'Room 1') (Categories: Team,Daily)", "Dentist", "Late" }, activities.Select(a => a.DisplayName));
        Assert.All(activities, a => Assert.IsType<SingleGroupActivity>(a));
        var holiday = activities[0];
        // An all-day event covers exactly Day and is not an active activity.
        Assert.Equal((Day, Day.AddDays(1), false), (holiday.StartTime.DateTime, holiday.EndTime.DateTime, holiday.IsActive));
        // Each calendar gives its own group, and the text colour "#4080FF" becomes the integer
        // 0x4080FF.
        Assert.Equal(("Work", 0x4080FF), (activities[1].Group.DisplayName, activities[1].Group.Color));
        // "Home" has a null colour, so this asserts the colour its group gets in that case.
        Assert.Equal(("Home", 0xF4B27D), (activities[2].Group.DisplayName, activities[2].Group.Color));
        // "Late" ends at 01:00 the next day but is clipped to the end of Day.
        Assert.Equal(Day.AddDays(1), activities[3].EndTime.DateTime);
    }

    [Fact]
    public void The_fetch_without_selected_calendars_uses_the_default_calendar_and_group()
    {
        UseMailbox();

        var activities = Load(SignedIn(), fetch: true);

        // With no calendar selected, only the default "work" calendar is read, so "Dentist" from
        // "home" is missing. Every activity lands in one group named "Calendar" instead of "Work".
        Assert.Equal(new[] { "Holiday", "Standup (Location: 'Room 1') (Categories: Team,Daily)", "Late" }, activities.Select(a => a.DisplayName));
        Assert.All(activities, a => Assert.Equal("Calendar", a.Group.DisplayName));
    }

    [Fact]
    public void A_legacy_timeline_reads_its_items_through_exchange_web_services()
    {
        // The password setting holds ipe.E of a password, with the key provider taken from the
        // host's settings; the fixture's password is "secret".
        var ipe = new IPE(_host.Settings.KeyProvider);
        Environment.SetEnvironmentVariable("EWS_CALENDAR_FILE", File("ews.json", new
        {
            user = "me@example.com", password = "secret", items = new object[]
            {
                new { id = "a", subject = "Review", location = "Room 2", categories = new[] { "Blue", "Red" }, start = Day.AddHours(13).ToUniversalTime(), end = Day.AddHours(14).ToUniversalTime(), isAllDayEvent = false },
                new { id = "b", subject = "Yesterday", start = Day.AddHours(-14).ToUniversalTime(), end = Day.AddHours(-12).ToUniversalTime(), isAllDayEvent = false },
                new { id = "c", subject = "Tomorrow", start = Day.AddDays(1).AddHours(10).ToUniversalTime(), end = Day.AddDays(1).AddHours(11).ToUniversalTime(), isAllDayEvent = false }
            }
        }));

        // Of the three items, all given in UTC, only "Review" falls on Day. "Yesterday" ends at
        // 12:00 the day before, and "Tomorrow" starts at 10:00 the next day.
        var activity = Assert.Single(Load(new Dictionary<string, object> { [ISettingName.UserSettingName] = "me@example.com", [ISettingName.PasswordSettingName] = ipe.E("secret") }));

        // On this path categories are joined with a space, not with the comma of the Graph path.
        Assert.Equal("Review (Location: 'Room 2') (Categories: Blue Red)", activity.DisplayName);
        // The UTC times come back as local times, 13:00 to 14:00 on Day.
        Assert.Equal((Day.AddHours(13), Day.AddHours(14), "Calendar"), (activity.StartTime.DateTime, activity.EndTime.DateTime, activity.Group.DisplayName));
        // The wrong password makes the load throw with ErrorAccessDenied in its message.
        // Assert.Throws<Exception> demands the exact type Exception, not a subclass.
        var denied = Assert.Throws<Exception>(() => Load(new Dictionary<string, object> { [ISettingName.UserSettingName] = "me@example.com", [ISettingName.PasswordSettingName] = ipe.E("wrong") }));
        Assert.Contains("ErrorAccessDenied", denied.Message);
    }

    [Fact]
    public void A_timeline_with_neither_sign_in_fails_with_its_message()
    {
        // With no AccessToken and no user setting, the load fails with the plug-in's resource
        // message, matched word for word.
        var error = Assert.Throws<Exception>(() => Load(new { SelectedCalendars = new[] { "work" } }));

        Assert.Equal(Finkit.ManicTime.Common.Strings.ExchangeTimelineTypeAccessTokenMissing, error.Message);
    }

    public void Dispose()
    {
        // Cleared so the fixture paths don't reach later tests. Because tests run one at a time,
        // no other test sees them while this one runs.
        Environment.SetEnvironmentVariable("GRAPH_CALENDAR_FILE", null);
        Environment.SetEnvironmentVariable("EWS_CALENDAR_FILE", null);
        _host.Dispose();
        Directory.Delete(_files, true);
    }
}
