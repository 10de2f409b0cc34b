/*
 * Fetches events for a timeline's chosen calendars from GoogleCalendarService and turns them into
 * Activity objects, one Group per calendar group returned. The service call is asynchronous, but
 * its Result is read directly, so the calling thread blocks until the events arrive. Timed events
 * are kept when they overlap the requested range after day-start-shift handling, and all-day
 * events are always kept. The caller's factories create the groups and activities, so they come
 * out bound to the caller's timeline.
 */
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Utils;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService mGoogleCalendarService;
    private readonly GlobalAppSettings mGlobalAppSettings;

    public GoogleCalendarImporter(
        GoogleCalendarService googleCalendarService,
        GlobalAppSettings globalAppSettings)
    {
        mGoogleCalendarService = googleCalendarService;
        mGlobalAppSettings = globalAppSettings;
    }

    public Activity[] GetEvents(
        string timelineKey,
        Func<Group> createGroup,
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to) =>
        mGoogleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
            .SelectMany(
                calendarEventGroup =>
                {
                    // A fresh settings snapshot is read for each calendar group, and its day start
                    // shift is applied to both range bounds in the filter below.
                    var dayStartShift = mGlobalAppSettings.GetSnapshot(null, false).GetDayStartShift();
                    var group = createGroup();
                    group.SourceId = calendarEventGroup.Id;
                    group.Color = calendarEventGroup.Color;
                    group.DisplayName = calendarEventGroup.Title;
                    // The display key reuses the calendar title.
                    group.DisplayKey = group.DisplayName;
                    // Timed events must overlap the range with strict comparisons: an event that
                    // ends exactly at the shifted start, or starts exactly at the shifted end, is
                    // dropped.
                    return calendarEventGroup.CalendarEvents.Where(
                            calendarEvent => calendarEvent.IsAllDay || 
                                             (calendarEvent.StartTime.DateTime.FromUnshiftedDateTime() < to.AsStartDate((TimeSpan)dayStartShift) &&
                                             calendarEvent.EndTime.DateTime.FromUnshiftedDateTime() > from.AsStartDate((TimeSpan)dayStartShift)))
                        .Select(
                            calendarEvent =>
                            {
                                var activity = createActivity();
                                // The source id joins the group's GroupId with the event id, which
                                // keeps it distinct across calendars that share event ids.
                                activity.SourceId = group.GroupId + calendarEvent.Id;
                                activity.Group = group;
                                // Example: summary "Standup" with location "Room 2" gives "Standup
                                // (Room 2)"; an empty or null location leaves just "Standup".
                                activity.DisplayName = calendarEvent.Summary + (string.IsNullOrEmpty(calendarEvent.Location) ? "" : $" ({calendarEvent.Location})");
                                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(calendarEvent.Description);
                                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(calendarEvent.Description);
                                if (!calendarEvent.IsAllDay)
                                {
                                    // Clips to the unshifted range: with from 08:00 and to 18:00,
                                    // an event from 07:30 to 09:00 becomes 08:00 to 09:00.
                                    activity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
                                    activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                                }
                                else
                                {
                                    // All-day events fill the whole requested range and are marked
                                    // inactive.
                                    activity.StartTime = from;
                                    activity.EndTime = to;
                                    activity.IsActive = false;
                                }
                                return activity;
                            });
                }).ToArray();
}
