/*
 * Wraps read-only Google Calendar access for a timeline, keyed by a timeline key. Each public call
 * authorizes with the client id and secret from resources, caching OAuth tokens in a file-backed
 * store under that key, then builds a fresh CalendarService for the request. Event fetching first
 * loads the calendar color definitions once and passes them with every later event request.
 * Calendar list entries are mapped to list items whose background brush is built from the entry's
 * color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using MediaColor = System.Windows.Media.Color;
using SystemColor = System.Drawing.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using ClientPlugins.Timelines.GoogleCalendar.Properties;


namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        private readonly FileDataStore _fileDataStore;
        private readonly string _clientSecret;
        private readonly string _clientId;

        public GoogleCalendarService(string keyPath)
        {
            _clientSecret = Resources.ClientSecret;
            _clientId = Resources.ClientId;

            // The second argument makes keyPath a full path rather than one relative to the
            // application data folder, so tokens for each timeline key land directly in that
            // folder.
            _fileDataStore = new FileDataStore(keyPath, true);
        }

        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var clientSecrets = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };

                // Only the read-only calendar scope is requested, so tokens saved here cannot be
                // used to change calendars.
                var scopes = new[] { CalendarService.Scope.CalendarReadonly };

                // authorize calendar client
                return await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, scopes, timelineKey, cancellationToken, _fileDataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // An ArgumentException from authorization is replaced by a general exception
                // carrying a resource message, and the original exception is not kept as the inner
                // exception.
                throw new Exception(Resources.ClientSecretsMissing);
            }
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // Colors are loaded only while the property is null, so setting it back to null forces
            // a reload on the next call. On the first call, authorization runs twice: once for the
            // colors and once for the events.
            if (CalendarColors == null)
            {
                await LoadColorsAsync(timelineKey);
            }

            CalendarService calendarService =
                await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            return await GoogleApiService.GetCalendarEventsAsync(calendarService, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
        }

        private async Task<CalendarService> GetCalendarServiceAsync(string timelineKey)
        {
            // No cancellation token is passed, so authorization here cannot be cancelled by the
            // caller.
            UserCredential credentials = await GetCredentialsAsync(timelineKey, CancellationToken.None);

            return new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credentials,
                ApplicationName = Resources.GoogleCalendarApplicationName,
            });
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            CalendarService calendarService = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

            // Every entry starts unchecked, whatever was selected before.
            return (await GoogleApiService.GetCalendarListAsync(calendarService)).Items.Select(CreateGoogleCalendarListItem).ToArray();
        }

        private async Task LoadColorsAsync(string timelineKey)
        {
            CalendarService calendarService = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

            CalendarColors = await GoogleApiService.GetColorsAsync(calendarService);
        }

        private GoogleCalendarListItem CreateGoogleCalendarListItem(CalendarListEntry calendarListEntry)
        {
            return new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = calendarListEntry.Summary,
                Id = calendarListEntry.Id,
                Description = calendarListEntry.Description,
                BackgroundColor = new SolidColorBrush(ConvertToManicColor(ColorHelper.ToArgb(calendarListEntry.BackgroundColor))),
            };
        }

        private MediaColor ConvertToManicColor(int color)
        {
            // The packed int is split into its four channels, for example 0xFF336699 gives A=255,
            // R=51, G=102, B=153, which are copied into a WPF color.
            SystemColor systemColor = SystemColor.FromArgb(color);

            return MediaColor.FromArgb(systemColor.A, systemColor.R, systemColor.G, systemColor.B);
        }

        /// <summary>
        /// Stays null until the first GetCalendarEvents call loads it, and is then reused for all
        /// later event requests.
        /// </summary>
        public IDictionary<string, ColorDefinition> CalendarColors { get; set; }
    }
}
