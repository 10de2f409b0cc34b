/*
 * Loads calendar events for several timelines on a worker thread and reports each timeline through
 * its own callback. It uses the same requested local-time range and the current day-start shift
 * for every timeline. The callback runs on the worker thread, once per timeline, with a one-entry
 * dictionary. A failure in one timeline is logged and reported as a null result with its
 * exception, and the loop moves on to the next timeline.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar {
    public partial class ExchangeCalendarDayViewLoader {
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete) {
            ThreadHelper.QueueUserWorkItem(() => {
                try {
                    foreach (var timeline in timelinesWithTimestamps.Keys) {
                        // The inner try keeps one failing timeline from stopping the others.
                        try {
                            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
                            if (exchangeCalendarTimeline.AccessToken != null) {
                                office365Credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
                            }

                            var activities = ExchangeCalendarImporter.GetEvents(
                                exchangeCalendarTimeline,
                                () => timelineEntityFactory.Create<Group>(timeline),
                                () => timelineEntityFactory.Create<Activity>(timeline),
                                fromLocalTime,
                                toLocalTime,
                                calendarService,
                                ipe.DOrNull,
                                (TimeSpan)appSettings.GetSnapshot(null, false).GetDayStartShift());
                            // A success carries the events, no folders, and a null exception.
                            onLoadComplete.Invoke(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(activities, new Folder[0], null)), null);
                        } catch (Exception ex) {
                            ApplicationLog.WriteError(ex);
                            onLoadComplete.Invoke(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                        }
                    }
                } catch (Exception ex) {
                    // This handler only runs for failures outside the per-timeline try. It reports
                    // every timeline in the input with a null result and the exception.
                    ApplicationLog.WriteError(ex);
                    onLoadComplete.Invoke(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
