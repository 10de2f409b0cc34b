/*
 * Produces a timeline's Outlook calendar events as activities, one day at a time from endDate back
 * to startDate. For each day it asks OutlookCalendarImporter for the events inside that day's
 * window. The window is widened by the configured day start shift. Each day's events are yielded
 * latest-ending first. The method is a lazy iterator, so the importer runs only as the caller
 * pulls further days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

            // Read once per enumeration, so every day in the range uses the same shift even if the
            // setting changes mid-iteration.
            var dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
            
            // Walks backwards and inclusively; if endDate is less than startDate the loop body
            // never runs and nothing is yielded.
            for (var date = endDate; date >= startDate; date--)
            {
                // The factories are passed as lambdas so the importer creates each group and
                // activity already tied to this timeline.
                var events = OutlookCalendarImporter.GetEvents(
                             outlookCalendarTimeline.OutlookCalendars,
                             outlookCalendarTimeline.UseCategories,
                             () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                             () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                             WindowsDayStartShiftHelper.AsStartDateTime(date, (TimeSpan)dayStartShift),
                             WindowsDayStartShiftHelper.AsEndDateTime(date, (TimeSpan)dayStartShift),
                             (TimeSpan)dayStartShift);

                // Sorting is per day only, so order across days comes from the descending loop.
                foreach (var evt in events.OrderByDescending(a => a.EndTime))
                {
                    yield return evt;
                }
            }
        }
    }
}
