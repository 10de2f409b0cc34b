/*
 * Supplies Google Calendar events as timeline activities, newest first. Enumerate walks the day
 * range backwards, asks the importer for each day's events within that day's shifted bounds, and
 * yields them sorted by end time, with groups and activities created through the entity factory.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher(Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory,
    GoogleCalendarImporter googleCalendarImporter,
    GlobalAppSettings globalAppSettings) : IActivityFetcher
{
    private readonly Finkit.ManicTime.Plugins.ITimelineEntityFactory _timelineEntityFactory = timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter = googleCalendarImporter;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;

    public IEnumerable<Activity> Enumerate(Timeline timeline,
        int startDate,
        int endDate,
        string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        // Runs only when enumeration begins, because this method is an iterator; a timeline of
        // another type fails here with an invalid cast.
        var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;
        // Read once per enumeration, so every day in the range uses the same day start shift.
        DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
        // Counts down so later days come first; if startDate is greater than endDate, nothing is
        // yielded.
        for (var datestampLocal = endDate; datestampLocal >= startDate; datestampLocal -= 1)
        {
            var activities = _googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey,
                createGroup: () => _timelineEntityFactory.Create<Group>(timeline),
                createActivity: () => _timelineEntityFactory.Create<Activity>(timeline),
                googleCalendarTimeline.CalendarsToShow,
                from: datestampLocal.AsStartDateTime((TimeSpan)dayStartShift),
                to: datestampLocal.AsEndDateTime((TimeSpan)dayStartShift));
            // Sorting within each day, with the days already descending, gives newest-first order
            // across the whole range.
            foreach (var activity in activities.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
