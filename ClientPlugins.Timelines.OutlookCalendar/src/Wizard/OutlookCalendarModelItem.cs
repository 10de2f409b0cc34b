/*
 * Bindable item pairing a calendar folder with a checked flag for list binding; it raises
 * PropertyChanged only when a value actually changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
  public bool IsChecked
  {
    get => _isChecked;
    set
    {
      if (_isChecked == value) return;
      _isChecked = value;
      OnPropertyChanged("IsChecked");
    }
  }

  public OutlookCalendarFolder OutlookCalendarFolder
  {
    get => _outlookCalendarFolder;
    set
    {
      // Setting an equal folder returns early, so no event is raised.
      if (_outlookCalendarFolder == value) return;
      _outlookCalendarFolder = value;
      OnPropertyChanged(nameof(OutlookCalendarFolder));
    }
  }

  private bool _isChecked;
  private OutlookCalendarFolder _outlookCalendarFolder;

  protected void OnPropertyChanged(string propertyName)
  {
    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
  }

  /// <summary>
  /// The empty delegate lets OnPropertyChanged raise the event without a null check when nothing
  /// has subscribed.
  /// </summary>
  public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
