/*
 * Loads Outlook calendar events for the day view on a background work item and reports through
 * onLoadComplete. Each timeline gets its own call, with a one-entry dictionary. A failure for one
 * timeline is logged and reported with a null result and its exception, and the loop moves on to
 * the next timeline. If the surrounding loop itself throws, every timeline key is reported with
 * null.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;
        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once; onLoadComplete runs on the worker thread and may be
            // called several times.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // A timeline of another type throws here and is handled by the inner
                            // catch like any other per-timeline failure.
                            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                            // The timestamp values in timelinesWithTimestamps are ignored, and the
                            // result carries no folders. The day start shift is read again for
                            // each timeline.
                            onLoadComplete.Invoke(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(
                                outlookCalendarTimeline.OutlookCalendars,
                                outlookCalendarTimeline.UseCategories,
                                () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                fromLocalTime,
                                toLocalTime,
                                (TimeSpan)_globalAppSettings.GetSnapshot(null, false).GetDayStartShift()), new Folder[0], null)), null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            onLoadComplete.Invoke(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    // This covers every key, including timelines already reported by an earlier
                    // callback.
                    onLoadComplete.Invoke(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
