/*
 * Code-behind for a XAML view control; its constructor only loads the markup.
 */
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
  #region Constructors

  public AddOutlookCalendarSourceTimelineView()
  {
    InitializeComponent();
  }
  #endregion
}
