/*
 * Streams calendar events for a timeline one day at a time, from endDate back to startDate, so
 * callers get the newest day first. As an iterator, none of the body runs until enumeration
 * begins. That includes the timeline cast and the credential setup. The day-start shift is read
 * once and used for every day's window.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.ExchangeCalendar {
    public partial class ExchangeCalendarActivityFetcher {
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior) {
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            if (exchangeCalendarTimeline.AccessToken != null) {
                office365Credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            }

            var dayStartShift = (TimeSpan)appSettings.GetSnapshot(null, false).GetDayStartShift();
            // Each day's window runs from its shifted start to its shifted end. Walking downwards
            // keeps later days ahead of earlier ones.
            for (var date = endDate; date >= startDate; date--) {
                var events = ExchangeCalendarImporter.GetEvents(
                    exchangeCalendarTimeline,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift),
                    calendarService,
                    ipe.DOrNull,
                    dayStartShift);

                // Within a day, events are yielded latest-ending first, matching the reverse day
                // order.
                foreach (var evt in events.OrderByDescending(a => a.EndTime)) {
                    yield return evt;
                }
            }
        }
    }
}
