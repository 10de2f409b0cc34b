using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarTimeline : Timeline
{
    public GoogleCalendarTimeline(
        TimelineType timelineType,
        string typeName,
        string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }

    /// <summary>
    /// The user the credentials are stored for
    /// </summary>
    public string TimelineKey
    {
        get => GetPropertyValueOrDefault<string>(nameof(TimelineKey));
        set => Properties[nameof(TimelineKey)] = value;
    }

    /// <summary>
    /// Ids of the calendars whose events are shown
    /// </summary>
    public string[] CalendarsToShow
    {
        get => GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
        set => Properties[nameof(CalendarsToShow)] = value;
    }
}
