/*
 * Checks the Outlook calendar plug-in's registrations and the OutlookGroups rules that map
 * categories and Outlook colour numbers to groups, without reading any calendar.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Tests.Plugins;

namespace Tests.Calendars;

public class OutlookCalendarTests
{
    [Fact]
    public void The_plugin_registers_its_timeline_loader_fetcher_and_wizard()
    {
        using var host = new PluginTestHost(typeof(OutlookCalendarPlugin).Assembly);
        var registry = host.Host.Registry;

        var timeline = Assert.IsType<OutlookCalendarTimeline>(registry.Create(OutlookCalendarPlugin.SourceTypeName, OutlookCalendarPlugin.TimelineTypeName));
        Assert.Equal((OutlookCalendarPlugin.TimelineTypeName, false), (timeline.TimelineType.TypeName, timeline.UseCategories));
        Assert.Empty(timeline.OutlookCalendars);
        Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[OutlookCalendarPlugin.TimelineTypeName]);
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[OutlookCalendarPlugin.TimelineTypeName]);
        Assert.True(registry.AddTimelineViewModelFactories.ContainsKey(OutlookCalendarPlugin.TimelineTypeName));
    }

    [Fact]
    public void Groups_map_a_category_to_its_group_else_to_the_default_group()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Red" }, new Group { DisplayName = "Blue" } };
        // Before a default group is set, even a category that names an existing group throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Red"));

        var calendar = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(new Group { DisplayName = "First" });
        // The second SetDefaultGroup replaces the first: "First" is gone from the list, and
        // "Calendar" follows Red and Blue.
        groups.SetDefaultGroup(calendar);

        Assert.Equal(new[] { "Red", "Blue", "Calendar" }, groups.Select(g => g.DisplayName));
        Assert.Same(calendar, groups.GetGroup(""));
        // "Blue, Red" gives "Blue", the first name in the string, not "Red", the first group in
        // the list. An empty or unknown category gets the default group.
        Assert.Equal("Blue", groups.GetGroup("Blue, Red").DisplayName);
        Assert.Same(calendar, groups.GetGroup("Green"));
    }

    [Fact]
    public void Outlook_colors_map_from_0_to_25_only()
    {
        // Only numbers 0 to 25 map to a colour; 26 and -1 throw ArgumentOutOfRangeException.
        Assert.Equal(0xFFB3B3, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0xF1C232, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }
}
