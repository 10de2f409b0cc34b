/*
 * A single-page wizard step that lists Outlook calendar folders for checking and then creates or
 * updates an Outlook calendar timeline. When the view loads, it copies the title and category
 * setting from the timeline being edited, if there is one. It then fills the folder list, and
 * LoadCalendarsCommand repeats that fill on demand. Moving on runs SaveTimeline on the UI thread.
 * SaveTimeline turns the checked folders into the timeline's calendar list and adds the timeline
 * to the wizard state or updates it there. Each bindable setter raises a notification only when
 * the value really changes.
 */
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
  private readonly ITimelineFactory timelineFactory;
  private string title;
  private bool useCategories;
  private Exception error;
  private OutlookCalendarModelItem[] calendarList;

  public DelegateCommand LoadCalendarsCommand { get; }

  public string Title
  {
    get => title;
    set
    {
      if (title == value) return;
      title = value;
      OnPropertyChanged(nameof(Title));
    }
  }

  public bool UseCategories
  {
    get => useCategories;
    set
    {
      if (useCategories == value) return;
      useCategories = value;
      OnPropertyChanged(nameof(UseCategories));
    }
  }

  public Exception Error
  {
    get => error;
    set
    {
      if (error == value) return;
      error = value;
      OnPropertyChanged(nameof(Error));
    }
  }

  public OutlookCalendarModelItem[] CalendarList
  {
    get => calendarList;
    set
    {
      // Arrays compare by reference, so assigning a fresh array always notifies, even with equal
      // contents.
      if (calendarList == value) return;
      calendarList = value;
      OnPropertyChanged(nameof(CalendarList));
    }
  }

  public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
  {
    this.timelineFactory = timelineFactory;
    Name = Translation.Current["Timelines/OutlookCalendar"];
    Title = Translation.Current["Timelines/OutlookCalendar"];
    LoadCalendarsCommand = new DelegateCommand(LoadCalendars);
  }

  public override void OnViewLoaded(bool isReloaded)
  {
    base.OnViewLoaded(isReloaded);

    if (State.EditedTimeline != null)
    {
      var editedTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
      Title = string.IsNullOrEmpty(editedTimeline.DisplayName) ? Translation.Current["Timelines/OutlookCalendar"] : editedTimeline.DisplayName;
      UseCategories = editedTimeline.UseCategories;
    }

    LoadCalendars();
  }

  private void LoadCalendars()
  {
    // Error is cleared first, so a reload that succeeds does not keep showing the earlier failure.
    Error = null;
    try
    {
      // Folders that the edited timeline already holds start checked. When adding a new timeline,
      // the id list is empty and nothing is checked.
      var checkedIds = (State.EditedTimeline as OutlookCalendarTimeline)?.OutlookCalendars.Select(c => c.OutlookCalendarId).ToArray() ?? Array.Empty<string>();
      CalendarList = OutlookCalendarImporter.GetAllCalendarFolders()
        .Select(folder => new OutlookCalendarModelItem { OutlookCalendarFolder = folder, IsChecked = checkedIds.Contains(folder.Id) })
        .ToArray();
    }
    catch (Exception ex)
    {
      ApplicationLog.WriteError(ex);
      Error = ex;
      // After a failure the list is empty, so SaveTimeline finds no selection and shows its
      // prompt.
      CalendarList = Array.Empty<OutlookCalendarModelItem>();
    }
  }

  public override Task<bool> CanMoveToNextPage()
  {
    // SaveTimeline may show a message box, so a pool thread hands it to the UI dispatcher and
    // waits there for the result.
    return Task.Run(() => Application.Current.Dispatcher.Invoke(SaveTimeline));
  }

  private bool SaveTimeline()
  {
    // A null list counts as empty.
    var selectedFolders = (CalendarList ?? Array.Empty<OutlookCalendarModelItem>()).Where(c => c.IsChecked).Select(c => c.OutlookCalendarFolder).ToArray();
    if (!selectedFolders.Any())
    {
      ViewHelper.ShowMessage(Application.Current.MainWindow,
        Translation.Current["Timelines/Outlook/SelectCalendarsTitle"],
        Translation.Current["Timelines/Outlook/SelectCalendarsMessage"],
        MessageButtons.Ok);
      // Returning false keeps the wizard on this page.
      return false;
    }

    var timeline = State.EditedTimeline == null
      ? (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.SourceTypeName, OutlookCalendarPlugin.TimelineTypeName)
      : (OutlookCalendarTimeline)State.EditedTimeline;
    // An empty title falls back to the default translated name.
    timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Timelines/OutlookCalendar"] : Title;
    timeline.UseCategories = UseCategories;
    // Colours follow the position among the checked folders and wrap after 26. For example, the
    // 27th folder (i = 26) gets the same colour as the first.
    timeline.OutlookCalendars = selectedFolders
      .Select((folder, i) => new OutlookCalendar { Name = folder.Name, OutlookCalendarId = folder.Id, Color = OutlookGroups.MapOutlookColorToColor(i % 26) })
      .ToList();

    // The same object is either added as new or written back as an update, depending on whether an
    // existing timeline was being edited.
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

  public override WizardModel<TimelineEditorWizardState> GetNextPage()
  {
    return null;
  }

  public override bool IsLastPage => true;
}
