/*
 * Registers the Google Calendar timeline with the host when the plugin is constructed. The
 * timeline type, the add-timeline wizard factory, the day-view loader and the activity fetcher are
 * all keyed by TimelineTypeName. GetTimelineType builds the type description, including how new
 * timelines are created and which folder selectors they offer.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// The source type and timeline type names hold the same string, and both are used in different
    /// places.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    private const string DisplayNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        GoogleCalendarDayViewLoader loader,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher,
        Func<Wizard.AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel)
    {
        timelineTypeRegistry.RegisterTimeline(GetTimelineType());
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
    }

    public TimelineType GetTimelineType()
    {
        // The variable is declared before it is assigned so the timeline factory lambda captures
        // it and sees the finished instance when it later creates a GoogleCalendarTimeline.
        TimelineType timelineType = null;
        timelineType = new TimelineType(
            nameof(GoogleCalendarPlugin),
            SourceTypeName,
            TimelineTypeName,
            DisplayNameKey,
            () => new GoogleCalendarTimeline(
                timelineType,
                "ManicTime/Trigger",
                "Google Calendar",
                tld =>
                    tld.TimelineType
                        .GetDefaultDisplayName()));

        // The master plugin guid is set to the source type name string.
        timelineType.TimelineTypeSource.MasterPluginGuid = SourceTypeName;
        // Offers three folder selectors, day, calendar and event, each with a translated label.
        // The first argument is ignored.
        timelineType.GetFolderSelectors = (_, translator) => [("day", translator.GetTranslation("ManicTime.GoogleCalendar.Day")), ("calendar", translator.GetTranslation("ManicTime.GoogleCalendar.Calendar")), ("event", translator.GetTranslation("ManicTime.GoogleCalendar.Event"))];
        return timelineType;
    }
}
