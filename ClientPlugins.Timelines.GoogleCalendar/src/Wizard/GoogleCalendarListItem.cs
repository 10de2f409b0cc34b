/*
 * A checkable row in a list of calendars, with id, summary, description and colour.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public class GoogleCalendarListItem : INotifyPropertyChanged
{
    private bool isChecked;

    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // An unchanged value returns early, so no change notification is raised.
            if (isChecked == value)
            {
                return;
            }
            isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    /// <summary>
    /// Only IsChecked raises change notifications. Changes to this and the other properties after
    /// binding are not announced.
    /// </summary>
    public string Id { get; set; }

    public string Summary { get; set; }

    public string Description { get; set; }

    public SolidColorBrush BackgroundColor { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;
}
