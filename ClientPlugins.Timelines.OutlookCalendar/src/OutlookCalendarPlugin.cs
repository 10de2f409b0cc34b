/*
 * Registers the Outlook calendar timeline kind with the host when the plugin is constructed. The
 * constructor builds one TimelineType. It then gives the timeline and source registries a timeline
 * factory, the add-timeline wizard view model factory, the day view loader and the activity
 * fetcher, all keyed by the same type name.
 */
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
  private const string OUTLOOK_CALENDAR_NAME_TRANSLATION_TAG = @"ManicTime.Plugin.OutlookCalendar.Name";
  public const string SourceTypeName = "ManicTime/OutlookCalendar";
  public const string TimelineTypeName = "ManicTime/OutlookCalendar";

  public OutlookCalendarPlugin(
    ITranslator translator,
    ITimelineTypeRegistry timelineTypeRegistry,
    ISourceTypeRegistry sourceTypeRegistry,
    PluginContext pluginContext,
    OutlookCalendarDayViewLoader loader,
    Func<Wizard.AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
    OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
  {
    // The display name is looked up through the translator each time the lambda runs. Allowing
    // multiple instances lets several timelines of this type exist.
    var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(OUTLOOK_CALENDAR_NAME_TRANSLATION_TAG))
      .WithAllowMultipleInstances(true);

    // Each factory call creates a new timeline that shares this one TimelineType and takes its
    // default display name from it.
    timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
      () => new OutlookCalendarTimeline(timelineType, SourceTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
    timelineTypeRegistry.RegisterTimeline(timelineType);
    sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddOutlookCalendarSourceTimelineViewModel);
    sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
    sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
  }
}
