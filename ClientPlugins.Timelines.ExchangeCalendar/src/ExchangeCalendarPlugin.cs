/*
 * Registers the calendar timeline with the host when the plugin is constructed. The constructor
 * builds a timeline type that allows multiple instances. Under the shared timeline type name it
 * then registers a timeline factory, the timeline type itself, a factory for single-group
 * activities, the add-timeline wizard view model, the day view loader and the activity fetcher.
 * Last, it registers the source type with its translated name and description, help topic and
 * icon.
 */
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    /// <summary>
    /// Translation key for the timeline type's display name, resolved each time the name lambda
    /// runs.
    /// </summary>
    private const string TranslationKeyDisplayName = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<Wizard.AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher
    )
    {
        var timelineType = new TimelineType(
            pluginContext.Spec,
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => translator.GetTranslation(TranslationKeyDisplayName)).WithAllowMultipleInstances(true);

        // Each new timeline takes its default display name from its timeline type.
        timelineTypeRegistry.RegisterTimelineFactory(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new ExchangeCalendarTimeline(
                                                 timelineType,
                                                 ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                                                 ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                                                 t => t.TimelineType.GetDefaultDisplayName()
                                             ));
        timelineTypeRegistry.RegisterTimeline(timelineType);
        timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);
        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);

        // The source type's name and description are lambdas, so their translations are looked up
        // when called, not at registration.
        sourceTypeRegistry.RegisterSourceType(new SourceType(
                                                                  ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            () => translator.GetTranslation(Finkit.ManicTime.Common.TranslationKeys.LegacyExchangeCalendarName)
                                                , 1)
            .WithHelpTopic(Finkit.ManicTime.Common.WebTopics.HelpAddExchangeTimeline).WithIcon32Path("settings.exchangeCalendar32.ico").WithGetDescription(() => translator.GetTranslation(Finkit.ManicTime.Common.TranslationKeys.LegacyExchangeCalendarHelp)));
    }
}
