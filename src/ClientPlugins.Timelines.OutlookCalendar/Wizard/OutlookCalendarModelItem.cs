/*
 * Pairs a calendar folder with a checked flag for a selectable list, raising PropertyChanged only
 * when a value actually changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
	public class OutlookCalendarModelItem : INotifyPropertyChanged
	{
		private bool _isChecked;

		private OutlookCalendarFolder _outlookCalendarFolder;

		public bool IsChecked
		{
			get
			{
				return _isChecked;
			}
			set
			{
				if (_isChecked != value)
				{
					_isChecked = value;
					OnPropertyChanged("IsChecked");
				}
			}
		}

		public OutlookCalendarFolder OutlookCalendarFolder
		{
			get
			{
				return _outlookCalendarFolder;
			}
			set
			{
				if (_outlookCalendarFolder != value)
				{
					_outlookCalendarFolder = value;
					OnPropertyChanged("OutlookCalendarFolder");
				}
			}
		}

		/// <summary>
		/// Starting with an empty delegate lets OnPropertyChanged raise the event without a null
		/// check, even when nothing has subscribed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = delegate { };

		public OutlookCalendarModelItem()
		{
		}

		protected void OnPropertyChanged(string propertyName)
		{
			this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
