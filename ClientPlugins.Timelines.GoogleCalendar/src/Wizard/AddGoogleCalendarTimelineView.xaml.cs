/*
 * Code-behind of the Google calendar wizard page; it only loads its markup.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public partial class AddGoogleCalendarTimelineView : ViewControl
	{
		public AddGoogleCalendarTimelineView()
		{
			InitializeComponent();
		}
	}
}
