/*
 * Holds one calendar's display name, color and calendar identifier as plain get/set properties,
 * with no validation or change notification.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendar
	{
		private string _name;

		private int _color;

		private string _outlookCalendarId;

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		public int Color
		{
			get
			{
				return _color;
			}
			set
			{
				_color = value;
			}
		}

		public string OutlookCalendarId
		{
			get
			{
				return _outlookCalendarId;
			}
			set
			{
				_outlookCalendarId = value;
			}
		}
	}
}
