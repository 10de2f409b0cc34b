/*
 * Converts calendar entries for a from–to range into timeline activities. The public GetEvents
 * picks a source from the timeline: a stored user and password go to the legacy calendar service,
 * an access token goes to the Office 365 service, and with neither it throws. Each source is
 * queried one day wider on both sides. A matching private overload then filters the items against
 * the requested range, clips or stretches their times and assigns each activity a group, whose
 * display fields the extension methods set.
 */
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        Office365CalendarService office365CalendarService,
        Func<string, string> decryptPassword,
        TimeSpan dayStartShift
    )
    {
        // Credentials are checked first, so a timeline holding both credentials and an access
        // token takes the legacy path; the stored password value goes through decryptPassword
        // before use.
        if(timeline.Properties.TryGetValue(ISettingName.PasswordSettingName, out object passwordObject)
           && timeline.Properties.TryGetValue(ISettingName.UserSettingName, out object userName))
        {
            return GetEvents(getNewActivity, getNewGroup, ClientPlugins.Timelines.ExchangeCalendar.LegacyApi.ExchangeCalendarService.GetCalendarItems((string)userName, decryptPassword((string)passwordObject), from.AddDays(-1), to.AddDays(1)).ToArray(), from, to, dayStartShift);
        }

        if(timeline.AccessToken != null)
        {
            // Both async calls are waited on with Result, which blocks the caller. The last
            // argument is true when no calendars are selected, and that puts every calendar under
            // the default group display.
            return GetEvents(getNewActivity, getNewGroup, office365CalendarService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync().Result, from, to, dayStartShift, office365CalendarService.GetTimezoneSetting(timeline).Result, timeline.SelectedCalendars.IsNullOrEmpty());
        }

        // Reached only when the timeline has neither the credential pair nor an access token.
        throw new Exception(Finkit.ManicTime.Common.Strings.ExchangeTimelineTypeAccessTokenMissing);
    }

    /// <summary>
    /// Office 365 overload: walks each calendar's items, drops all-day items that don't start at
    /// the shifted range start and timed items that GetTimes rejects, and builds one activity per
    /// remaining item.
    /// </summary>
    private static Activity[] GetEvents(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarWithItems[] calendars,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift,
        Office365TimeZone timeZoneSetting,
        bool useDefaultCalendarGroup
    )
    {
        var activities = new List<Activity>();

        // The Office 365 time zone id must be known to the system, or FindSystemTimeZoneById
        // throws before any item is read.
        TimeZoneInfo userTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZoneSetting.TimeZone);

        foreach(CalendarWithItems calendarWithItems in calendars)
        {
            // A new group object is made for each calendar, even in default mode, where every one
            // gets the same default name and source id.
            Group group = useDefaultCalendarGroup ?
                getNewGroup().SetDefaultDisplayForCalendar() :
                getNewGroup().SetDisplayForCalendar(calendarWithItems.Calendar.Name, calendarWithItems.Calendar.Color);

            CalendarItem[] calendarItems = calendarWithItems.Items;
            for(int itemIndex = 0; itemIndex < calendarItems.Length; itemIndex++)
            {
                CalendarItem item = calendarItems[itemIndex];

                // Exact match only: an all-day item whose start differs in any way from the
                // shifted range start is skipped.
                if(item.IsAllDay && from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                {
                    continue;
                }

                // GetTimes works on the shifted bounds. A null result drops a timed item, while
                // for all-day items the result is ignored.
                Office365CalendarItemStartEnd itemStartEnd = CalendarItemService.GetTimes(item, userTimeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                if(!item.IsAllDay && itemStartEnd == null)
                {
                    continue;
                }

                Activity activity = getNewActivity();
                activity.SourceId = item.Id;
                // Example: subject Review with categories A and B and no location gives Review,
                // then the category prefix, then A,B and a closing parenthesis; the location part
                // ends with a quote and a parenthesis.
                activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location?.DisplayName)
                    ? ""
                    : Finkit.ManicTime.Common.Strings.ExchangeTimelineLocation + item.Location.DisplayName + "')") + (item.Categories != null &&
                    item.Categories.Count > 0
                    ? Finkit.ManicTime.Common.Strings.ExchangeTimelineCategory + string.Join(",", item.Categories) + ")"
                    : "");
                string subject = item.Subject;
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                activity.Group = group;

                if(item.IsAllDay)
                {
                    // All-day items cover the whole unshifted from–to span, are marked inactive
                    // and skip the computed times.
                    activity.StartTime = new DateTimeOffset(from);
                    activity.EndTime = new DateTimeOffset(to);
                    activity.IsActive = false;
                    activities.Add(activity);

                    continue;
                }

                activity.StartTime = itemStartEnd.StartTime;
                activity.EndTime = itemStartEnd.EndTime;

                activities.Add(activity);
            }
        }

        return activities.ToArray();
    }

    /// <summary>
    /// Display name, display key and source id are all the localized default calendar name, with a
    /// fixed RGB color.
    /// </summary>
    private static Group SetDefaultDisplayForCalendar(this Group group)
    {
        group.DisplayName = Finkit.ManicTime.Common.Strings.ExchangeDefaultCalendarGroupDisplayName;
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(244, 178, 125);
        group.SourceId = Finkit.ManicTime.Common.Strings.ExchangeDefaultCalendarGroupDisplayName;

        return group;
    }

    /// <summary>
    /// The calendar name becomes the source id, so calendars with equal names share one; a null
    /// color falls back to the default group's RGB.
    /// </summary>
    private static Group SetDisplayForCalendar(this Group group, string name, string color)
    {
        group.DisplayName = name;
        group.DisplayKey = group.DisplayName;
        group.Color = color != null ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(244, 178, 125);
        group.SourceId = name;

        return group;
    }

    /// <summary>
    /// Legacy overload: one default group is built up front and shared by every activity.
    /// </summary>
    private static Activity[] GetEvents(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarItemType[] items,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift
    )
    {
        var activities = new List<Activity>();
        Group group = getNewGroup();
        group.Color = ColorHelper.RgbValuesToColor(244, 178, 125);
        group.DisplayName = Finkit.ManicTime.Common.Strings.ExchangeDefaultCalendarGroupDisplayName;
        group.DisplayKey = group.DisplayName;
        group.SourceId = Finkit.ManicTime.Common.Strings.ExchangeDefaultCalendarGroupDisplayName;

        for(int itemIndex = 0; itemIndex < items.Length; itemIndex++)
        {
            CalendarItemType item = items[itemIndex];

            if(item.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime())
            {
                continue;
            }

            // Timed items must overlap the unshifted range in local time; one ending exactly at
            // from or starting exactly at to is dropped.
            if(!item.IsAllDayEvent && (item.End.ToLocalTime() <= from || item.Start.ToLocalTime() >= to))
            {
                continue;
            }

            Activity activity = getNewActivity();
            activity.SourceId = item.ItemId.Id;
            // Unlike the Office 365 path, categories here are joined with spaces, not commas.
            activity.DisplayName = item.Subject +
                                   (string.IsNullOrEmpty(item.Location)
                                       ? ""
                                       : Finkit.ManicTime.Common.Strings.ExchangeTimelineLocation + item.Location + @"')") + (
                                       item.Categories == null || item.Categories.Length == 0
                                           ? ""
                                           : Finkit.ManicTime.Common.Strings.ExchangeTimelineCategory + string.Join(" ", item.Categories) + ")");
            string subject = item.Subject;
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
            activity.Group = group;

            if(item.IsAllDayEvent)
            {
                activity.StartTime = new DateTimeOffset(from);
                activity.EndTime = new DateTimeOffset(to);
                activity.IsActive = false;
            }
            else
            {
                // Times are clipped to the range: with from 08:00 and to 17:00, an item from 07:00
                // to 09:00 becomes 08:00 to 09:00.
                activity.StartTime = new DateTimeOffset(from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime());
                activity.EndTime = new DateTimeOffset(to < item.End.ToLocalTime() ? to : item.End.ToLocalTime());
            }

            activities.Add(activity);
        }

        return activities.ToArray();
    }
}
