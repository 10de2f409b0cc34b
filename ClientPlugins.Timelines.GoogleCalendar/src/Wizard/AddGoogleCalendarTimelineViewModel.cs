/*
 * Runs one wizard page that connects a Google Calendar timeline and chooses which calendars it
 * shows. For a new timeline, the Authorize command asks GoogleCalendarService for credentials and
 * then loads the calendar list. For an existing timeline, the list loads when the view loads. Both
 * cases share tempTimelineKey, userCredential and Error, which drive the connection status shown
 * to the user. On Next, SaveTimeline runs on the UI dispatcher and adds or updates the timeline in
 * the wizard state from the checked calendars.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClientPlugins.Timelines.GoogleCalendar.Properties;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory timelineFactory;
		private readonly GoogleCalendarService googleCalendarService;
		/// <summary>
		/// Made once per view model. The same key is used to request credentials and to list
		/// calendars, and it becomes the TimelineKey of a newly created timeline, so all three
		/// steps refer to one stored authorization.
		/// </summary>
		private readonly string tempTimelineKey = Guid.NewGuid().ToString();
		private string title;
		private bool connectionStatusVisible;
		private Exception error;
		private GoogleCalendarListItem[] calendarList;
		private bool calendarListVisible;
		private string connectionErrorHelpTopic;
		private UserCredential userCredential;
		/// <summary>
		/// Not null only while a credential request is running; OnCancel uses this to tell whether
		/// there is anything to cancel.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource;

		public DelegateCommand AuthorizeCommand { get; private set; }

		public string Title
		{
			get => title;
			set
			{
				if (title == value)
				{
					return;
				}
				title = value;
				OnPropertyChanged("Title");
			}
		}

		public bool ConnectionStatusVisible
		{
			get => connectionStatusVisible;
			// The two derived status properties are notified here because both return null while
			// this flag is false.
			set
			{
				if (connectionStatusVisible == value)
				{
					return;
				}
				connectionStatusVisible = value;
				OnPropertyChanged("ConnectionStatusIcon");
				OnPropertyChanged("ConnectionStatus");
			}
		}

		public Exception Error
		{
			get => error;
			// Every new non-null or null value goes through ViewHelper.ShowError and refreshes
			// ConnectionStatus.
			set
			{
				if (error == value)
				{
					return;
				}
				error = value;
				ViewHelper.ShowError(WindowHost, error);
				OnPropertyChanged("ConnectionStatus");
			}
		}

		public GoogleCalendarListItem[] CalendarList
		{
			get => calendarList;
			set
			{
				if (calendarList == value)
				{
					return;
				}
				calendarList = value;
				OnPropertyChanged("CalendarList");
			}
		}

		public bool CalendarListVisible
		{
			get => calendarListVisible;
			set
			{
				if (calendarListVisible == value)
				{
					return;
				}
				calendarListVisible = value;
				OnPropertyChanged("CalendarListVisible");
			}
		}

		public string ConnectionErrorHelpTopic
		{
			get => connectionErrorHelpTopic;
			set
			{
				if (connectionErrorHelpTopic == value)
				{
					return;
				}
				connectionErrorHelpTopic = value;
				OnPropertyChanged("ConnectionErrorHelpTopic");
			}
		}

		public bool ConnectionSuccessful
		{
			get
			{
				// An existing timeline counts as connected without a fresh credential; a new one
				// needs a credential from Authorize.
				if (State.EditedTimeline == null && userCredential == null)
				{
					return false;
				}
				return Error == null;
			}
		}

		public string ConnectionStatus => !ConnectionStatusVisible ? null : ConnectionSuccessful ? "Connected" : Error?.Message;

		public string ConnectionStatusIcon => !ConnectionStatusVisible ? null : ConnectionSuccessful ? "\u2714" : "\u2716";

		public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
		{
			this.timelineFactory = timelineFactory;
			this.googleCalendarService = googleCalendarService;
			Name = Translation.Current["App_AddCalendarGoogle"];
			Title = Translation.Current["App_AddCalendarGoogle"];
			HelpTopic = WebTopics.HelpAddGoogleTimeline;
			AuthorizeCommand = new DelegateCommand(Authorize);
			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

		public override async void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);
			bool isNewTimeline = State.EditedTimeline == null;
			if (!isNewTimeline)
			{
				Title = !String.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? State.EditedTimeline.DisplayName : Translation.Current["App_AddCalendarGoogle"];
				try
				{
					await GetCalendarListAsync();
				}
				catch (Exception ex)
				{
					Error = ex;
				}
			}
			// Authorization is offered only for new timelines; an existing one keeps the key it
			// was saved with.
			AuthorizeCommand.CanExecute = isNewTimeline;
		}

		private async void Authorize()
		{
			try
			{
				IsRefreshing = true;
				// Writes the field rather than the property, so clearing the old error neither
				// calls ShowError nor raises a notification.
				error = null;
				ConnectionStatusVisible = false;
				cancellationTokenSource = new CancellationTokenSource();
				ShowCancelButton = true;
				await RequestCredentialsAsync(cancellationTokenSource.Token);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				userCredential = null;
				Error = ex;
			}
			finally
			{
				ShowCancelButton = false;
				IsRefreshing = false;
				// Cleared after each attempt, so a later OnCancel does nothing unless another
				// request is running.
				cancellationTokenSource = null;
			}
			try
			{
				// The list is fetched only after a credential was obtained; a failure here becomes
				// the shown error.
				if (userCredential != null)
				{
					await GetCalendarListAsync();
				}
			}
			catch (Exception ex)
			{
				Error = ex;
			}
			OnPropertyChanged("ConnectionSuccessful");
			ConnectionStatusVisible = true;
		}

		private async Task GetCalendarListAsync()
		{
			GoogleCalendarTimeline timeline = (GoogleCalendarTimeline)State.EditedTimeline;
			if (timeline == null)
			{
				CalendarList = await googleCalendarService.GetCalendarList(tempTimelineKey);
			}
			else
			{
				CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);
				if (timeline.CalendarsToShow != null)
				{
					// Restores earlier choices. For example, if CalendarsToShow holds "a" and the
					// list returns "a" and "b", only "a" starts checked.
					CalendarList.Each(item =>
					{
						if (timeline.CalendarsToShow.Contains(item.Id))
						{
							item.IsChecked = true;
						}
					});
				}
			}
			CalendarListVisible = true;
		}

		public override async Task<bool> CanMoveToNextPage()
		{
			// The save starts on a task-pool thread and then blocks there in Dispatcher.Invoke, so
			// SaveTimeline and its property notifications run on the UI thread.
			return await Task.Factory.StartNew(SaveTimelineOnUiThread);
		}

		private async Task<bool> RequestCredentialsAsync(CancellationToken token)
		{
			userCredential = await googleCalendarService.GetCredentialsAsync(tempTimelineKey, token);
			return userCredential != null;
		}

		private bool SaveTimeline()
		{
			ConnectionStatusVisible = false;
			GoogleCalendarTimeline googleCalendarTimeline;
			if (State.EditedTimeline == null)
			{
				// A new timeline cannot be saved before authorization; this returns false without
				// setting an error.
				if (userCredential == null)
				{
					return false;
				}
				googleCalendarTimeline = (GoogleCalendarTimeline)timelineFactory.Create(StringTable.GetString(7211), StringTable.GetString(7104));
				googleCalendarTimeline.SourceTypeName = StringTable.GetString(7211);
				googleCalendarTimeline.TimelineKey = tempTimelineKey;
				googleCalendarTimeline.SourceAddress = "";
			}
			else
			{
				googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
			}
			googleCalendarTimeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["App_CalendarDefaultName"] : Title;
			googleCalendarTimeline.UpdateInterval = TimeSpan.FromMinutes(ArrayResources.GetInt(6));
			// A null list is treated as empty, so saving before any list has loaded reports the
			// selection error below.
			GoogleCalendarListItem[] selectedCalendars = (CalendarList ?? Array.Empty<GoogleCalendarListItem>()).Where(a => a.IsChecked).ToArray();
			if (!selectedCalendars.Any())
			{
				Error = new ArgumentException("Select at least one calendar to show events from");
				// Shows the validation message in the status area, which was hidden at the start
				// of this method.
				ConnectionStatusVisible = true;
				return false;
			}
			googleCalendarTimeline.CalendarsToShow = selectedCalendars.Select(b => b.Id).ToArray();
			// Decides between AddTimeline and UpdateTimeline by the same test as above, so a new
			// timeline is added once per successful save.
			if (State.EditedTimeline == null)
			{
				State.AddTimeline(googleCalendarTimeline);
			}
			else
			{
				State.UpdateTimeline(googleCalendarTimeline);
			}
			return true;
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			// The page has no successor, which matches IsLastPage.
			return null;
		}

		public override bool IsLastPage => true;

		protected override void OnCancel()
		{
			// Acts only while a credential request is running: it cancels the request so Authorize
			// ends through its cancellation path, then closes the wizard with Cancel.
			if (cancellationTokenSource != null)
			{
				cancellationTokenSource.Cancel();
				cancellationTokenSource.Dispose();
				OnCloseRequested(MessageButtons.Cancel);
			}
		}

		private bool SaveTimelineOnUiThread()
		{
			return Application.Current.Dispatcher.Invoke(SaveTimeline);
		}
	}
}
