/*
 * Extends the host timeline with two settings kept in its property bag: the chosen calendars and a
 * flag for using categories. When a key is missing, its getter writes a default back into the bag,
 * so later reads and saves see an explicit value.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarTimeline : Timeline
	{
		public List<OutlookCalendar> OutlookCalendars
		{
			get
			{
				List<OutlookCalendar> propertyValueOrDefault = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
				if (propertyValueOrDefault == null)
				{
					propertyValueOrDefault = new List<OutlookCalendar>();
					// The new list is stored before it is returned, so items the caller adds to it
					// stay in the bag.
					OutlookCalendars = propertyValueOrDefault;
				}
				return propertyValueOrDefault;
			}
			set
			{
				base.Properties["OutlookCalendars"] = value;
			}
		}

		public bool UseCategories
		{
			get
			{
				bool? propertyValueOrDefault = GetPropertyValueOrDefault<bool?>("UseCategories");
				if (!propertyValueOrDefault.HasValue)
				{
					UseCategories = false;
					return false;
				}
				return propertyValueOrDefault.GetValueOrDefault();
			}
			set
			{
				base.Properties["UseCategories"] = value;
			}
		}

		public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
			: base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
		}
	}
}
