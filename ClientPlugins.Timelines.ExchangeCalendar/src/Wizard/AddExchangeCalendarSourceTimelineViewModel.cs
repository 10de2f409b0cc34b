/*
 * A wizard page that signs in to Office 365, lists the user's calendars and writes the chosen
 * calendars into a new or edited ExchangeCalendar timeline. For an edited timeline, OnViewLoaded
 * copies the stored title, interval and credentials into the page and starts a connection test on
 * its own. TestConnection refreshes the token and then GetCalendars fills CalendarList,
 * pre-checking the calendars that were saved before. CanMoveToNextPage moves onto the UI
 * dispatcher and calls CheckFormValues, which fills the timeline and adds it to or updates it in
 * State. TestConnection and OnCancel share cancellationTokenSource, and each takes it with
 * Interlocked.Exchange so that only one of them disposes it.
 */
using System.Runtime.CompilerServices;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using ManicTime.Office365Calendar;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365CalendarService office365CalendarService;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        /// <summary>
        /// Stays false for a new timeline and is set true only when an edited timeline is loaded.
        /// TestConnection passes its negation as the first argument of RefreshTokenSilentlyAsync.
        /// </summary>
        private bool refreshCredentialsAutomatically;
        private DelegateCommand testConnectionCommand;
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        private Office365CalendarViewModelItem[] calendarList;
        /// <summary>
        /// Holds a source only while a connection test is running, and is null otherwise.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand TestConnectionCommand
        {
            get { return testConnectionCommand; }
            set { testConnectionCommand = value; }
        }

        public string UpdateInterval
        {
            get { return updateInterval; }
            set
            {
                // Each setter returns early on an equal value, so PropertyChanged is raised only
                // for real changes.
                if (updateInterval == value)
                    return;
                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get { return title; }
            set
            {
                if (title == value)
                    return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible == value)
                    return;
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get { return isAuthSuccess; }
            set
            {
                if (isAuthSuccess == value)
                    return;
                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get { return error; }
            set
            {
                // Exceptions are compared by reference, so assigning the same instance again
                // raises nothing.
                if (error == value)
                    return;
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get { return noCalendarsSelectedMessageVisible; }
            set
            {
                if (noCalendarsSelectedMessageVisible == value)
                    return;
                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }


        public string ConnectionErrorHelpTopic
        {
            get { return connectionErrorHelpTopic; }
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get { return calendarListVisible; }
            set
            {
                if (calendarListVisible == value)
                    return;
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        /// <summary>
        /// Changing IsChecked on an item does not raise a change for this property; only a new
        /// array reference does.
        /// </summary>
        public Office365CalendarViewModelItem[] CalendarList
        {
            get { return calendarList; }
            set
            {
                if (calendarList == value)
                    return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
            Office365Credentials credentials, Office365Authentication authentication,
            Office365CalendarService office365CalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365CalendarService = office365CalendarService;
            Name = Translation.Current["Timelines/ExchangeCalendar"];
            Title = Translation.Current["Timelines/ExchangeCalendar"];
            // The interval is kept as text holding a number of seconds; "600" is ten minutes.
            UpdateInterval = "600";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            // Enabled from the start so the user can begin the first sign-in by hand.
            TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline != null)
            {
                // The cast requires the edited timeline to be an ExchangeCalendarTimeline,
                // otherwise it throws InvalidCastException.
                var editedTimeline = (ExchangeCalendarTimeline) State.EditedTimeline;
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["Timelines/ExchangeCalendar_Default"]
                    : State.EditedTimeline.DisplayName;
                // A ten-minute interval gives "600". InvariantCulture keeps the text free of
                // locale separators, so int.TryParse can read it again later.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

                // Stored credentials are copied only when the timeline has an access token;
                // otherwise the current global credentials are left as they are.
                if (editedTimeline.AccessToken != null)
                {
                    credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
                }

                refreshCredentialsAutomatically = true;
                TestConnection();
                // The button stays disabled after the automatic test and is enabled again only by
                // the failure path in TestConnection.
                TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// This is async void, so every exception must be caught inside the method. The status
        /// fields are reset first so that a result from an earlier run is not shown.
        /// </summary>
        private async void TestConnection()
        {
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;
            Error = null;

            try
            {
                IsRefreshing = true;

                cancellationTokenSource = new CancellationTokenSource();
                ShowCancelButton = true;
                // Because of ConfigureAwait(false), the code after each await may run off the UI
                // thread. For that reason the catch block goes through the Dispatcher to change
                // the command.
                await authentication.RefreshTokenSilentlyAsync(!refreshCredentialsAutomatically,
                    cancellationTokenSource.Token).ConfigureAwait(false);

                await GetCalendars().ConfigureAwait(false);
                // Set only when both the token refresh and the calendar load have succeeded.
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                ConnectionStatusVisible = true;
                Error = ex;
                // Lets the user retry by hand, including after a failed automatic test that had
                // disabled the button.
                Application.Current.Dispatcher.Invoke(() => EnableTestConnectionButton());
                IsAuthSuccess = false;
                CalendarListVisible = false;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Taking the field and setting it to null in one atomic step means that if
                // OnCancel already took and disposed the source, this gets null and disposes
                // nothing.
                Interlocked.Exchange(ref cancellationTokenSource, null)?.Dispose();
            }
        }

        /// <summary>
        /// Replaces the list and then checks each item whose Id is in the saved SelectedCalendars.
        /// For example, saved ids a and c with fetched calendars a, b and c leave a and c checked
        /// and b unchecked.
        /// </summary>
        private async Task GetCalendars()
        {
            CalendarList = await office365CalendarService.GetCalendarViewModelItems();
            var editedTimeline = (ExchangeCalendarTimeline) State.EditedTimeline;
            if (editedTimeline != null && editedTimeline.SelectedCalendars != null)
            {
                CalendarList.Each(a =>
                {
                    if (editedTimeline.SelectedCalendars.Contains(a.Id))
                        a.IsChecked = true;
                });
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// Task.Run wraps a synchronous Dispatcher.Invoke, so the validation and any message box
        /// run on the UI thread while the caller still receives a Task.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() =>
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Empty or non-numeric text such as "abc" is reset to "600" before the form is
                    // checked. Text that int.TryParse accepts, such as "-5", is kept as it is.
                    if (string.IsNullOrEmpty(UpdateInterval) ||
                        !int.TryParse(UpdateInterval, out _))
                    {
                        UpdateInterval = "600";
                    }

                    if (CheckFormValues())
                    {
                        return true;
                    }

                    // The connection status is shown only when the failure was not the
                    // no-calendars case, which already shows its own message.
                    ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;

                    return false;
                })
            );
        }

        /// <summary>
        /// Returns false when no calendar is checked or when any step throws; in the second case
        /// the exception goes to Error.
        /// </summary>
        private bool CheckFormValues()
        {
            try
            {
                // Not editing means a fresh timeline comes from the factory and gets its source
                // type name set.
                var timeline = State.EditedTimeline == null
                    ? (ExchangeCalendarTimeline) timelineFactory.Create("ExchangeCalendar", "ExchangeCalendar")
                    : (ExchangeCalendarTimeline) State.EditedTimeline;
                if (State.EditedTimeline == null)
                {
                    timeline.SourceTypeName = "ExchangeCalendar";
                }

                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Timelines/ExchangeCalendar"] : Title;
                // The interval was already checked in CanMoveToNextPage; for example, "900"
                // becomes 15 minutes.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval)
                    ? 600
                    : int.Parse(UpdateInterval));
                timeline.Color = GetColorOrDefault();
                // The expiry is stored as ISO 8601 text, not as a DateTime.
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
                timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
                timeline.AccessToken = credentials.AccessToken;
                ((ConcurrentDictionary<string, object>) timeline.Properties).TryRemove("RemovedPropertyKey1", out _);
                ((ConcurrentDictionary<string, object>) timeline.Properties).TryRemove("RemovedPropertyKey2", out _);
                if (credentials.SerializedTokenCache != null)
                {
                    // Each element of the token cache is cast to int one by one, so the stored
                    // array has the same length and order.
                    timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(x => (int) x).ToArray();
                }

                timeline.SourceAddress = "";

                // If no calendars were ever loaded, CalendarList is null, Where throws and the
                // catch below records the error. For an edited timeline, the fields set above have
                // already changed by then, but State is not updated.
                var selectedCalendars = CalendarList.Where(x => x.IsChecked).ToArray();
                if (!selectedCalendars.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow,
                        Translation.Current["Timelines/Exchange/SelectCalendarsTitle"],
                        Translation.Current["Timelines/Exchange/SelectCalendarsMessage"],
                        MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;
                timeline.SelectedCalendars = selectedCalendars.Select(x => x.Id).ToArray();

                // A timeline created by the factory is added to State, and an edited one is
                // updated in place.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }

                return true;
            }
            catch (Exception ex)
            {
                IsAuthSuccess = false;
                Error = ex;
            }

            return false;
        }

        /// <summary>
        /// There is no page after this one, which matches IsLastPage.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while a connection test holds the token source: it cancels and disposes it,
        /// then closes the wizard with Cancel. With no test running, it returns without closing.
        /// </summary>
        protected override void OnCancel()
        {
            var source = Interlocked.Exchange(ref cancellationTokenSource, null);
            if (source == null)
            {
                return;
            }

            source.Cancel();
            source.Dispose();

            OnCloseRequested(MessageButtons.Cancel);
        }


        /// <summary>
        /// Keeps the colour of an edited timeline; a new timeline gets RGB (255, 0, 179).
        /// </summary>
        private int GetColorOrDefault()
        {
            return State.EditedTimeline != null
                ? ((ExchangeCalendarTimeline) State.EditedTimeline).Color
                : Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(255, 0, 179);
        }


        /// <summary>
        /// Returns the assigned value, true, so it can be the body of the lambda passed to
        /// Dispatcher.Invoke.
        /// </summary>
        private bool EnableTestConnectionButton()
        {
            return TestConnectionCommand.CanExecute = true;
        }
    }
}
