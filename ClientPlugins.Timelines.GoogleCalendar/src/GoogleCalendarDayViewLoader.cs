/*
 * Loads Google Calendar events for the day view on a background work item, turning each requested
 * timeline into activities through GoogleCalendarImporter. Results go to the callback once per
 * timeline, each in its own one-entry dictionary, so one failing timeline does not stop the
 * others. The importer gets factories that create groups and activities bound to the timeline
 * being loaded.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Utils;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory mTimelineEntityFactory;
    private readonly GoogleCalendarImporter mGoogleCalendarImporter;

    public GoogleCalendarDayViewLoader(
        ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter)
    {
        mTimelineEntityFactory = timelineEntityFactory;
        mGoogleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(
        Dictionary<Timeline, object> timelinesWithTimestamps,
        DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete) =>
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // The timeline is cast to GoogleCalendarTimeline for its key and selected
                        // calendars, so a timeline of another type throws here and is reported
                        // through the catch below. No folders are returned, and the third result
                        // argument is null.
                        onLoadComplete(new[]{timeline}.ToDictionary(a => a, a => new DayViewLoadResult(
                            mGoogleCalendarImporter.GetEvents(
                                ((GoogleCalendarTimeline) a).TimelineKey,
                                () => mTimelineEntityFactory.Create<Group>(timeline),
                                () => mTimelineEntityFactory.Create<Activity>(timeline),
                                ((GoogleCalendarTimeline) a).CalendarsToShow,
                                fromLocalTime,
                                toLocalTime),
                            new Folder[0],
                            null)), null);
                    }
                    catch (Exception timelineException)
                    {
                        // Reports a null result with the error for this timeline only, then the
                        // loop moves on to the next timeline.
                        onLoadComplete(new[]{timeline}.ToDictionary(a => a, a => (DayViewLoadResult)null), timelineException);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only when something escapes the per-timeline handler, for example the
                // callback throwing from the failure path. Every key then gets a null result with
                // that exception, including timelines already reported.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
            }
        });
}
