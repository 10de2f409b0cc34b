/*
 * Builds a calendar activity fetcher that plugs into the host's IActivityFetcher contract. The
 * constructor receives a timeline entity factory, Office 365 credentials, an Office 365 calendar
 * service, an IPE instance and the global app settings. It keeps each of them in a readonly field.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.AppSettings;

namespace ClientPlugins.Timelines.ExchangeCalendar {
    public partial class ExchangeCalendarActivityFetcher : IActivityFetcher {
        /// <summary>
        /// Each argument is stored as passed, with no checks; parameter order differs from
        /// assignment order but has no effect.
        /// </summary>
        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings) {
            appSettings = globalAppSettings;
            calendarService = office365CalendarService;
            this.timelineEntityFactory = timelineEntityFactory;
            office365Credentials = credentials;
            this.ipe = ipe;
        }

        /// <summary>
        /// Readonly fields are set only in the constructor, so they cannot be swapped after
        /// construction.
        /// </summary>
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials office365Credentials;
        private readonly Office365CalendarService calendarService;
        private readonly IPE ipe;
        private readonly GlobalAppSettings appSettings;
    }
}
