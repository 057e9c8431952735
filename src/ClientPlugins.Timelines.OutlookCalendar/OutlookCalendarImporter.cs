/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into Activity
 * objects clipped to a time range, and lists the calendar folders a user can pick from. GetEvents
 * first builds groups from the profile's categories. Then, for each requested calendar, it
 * restricts the items to the range and walks them with GetFirst/GetNext. Each kept item gets a
 * group either from its first category or from its title. GetAllCalendarFolders walks the folder
 * tree recursively and records each folder's entry id, which GetEvents later hands to
 * GetFolderFromID. COM objects are released as they are finished with, and the application object
 * is released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	/// <summary>
	/// Holds no state; each call acquires and releases its own Outlook objects.
	/// </summary>
	public static class OutlookCalendarImporter
	{
		/// <summary>
		/// Returns kept items calendar by calendar, in the order of outlookCalendars, each
		/// calendar's items in ascending start order; getNewGroup and getNewActivity supply fresh
		/// instances to fill in, and dayStartShift is used only in the all-day check.
		/// </summary>
		public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
		{
			// Get Outlook application
			object outlookApp = null;
			// The outer try exists so the application object is released even when a later COM
			// call throws; such exceptions still reach the caller.
			try
			{
				try
				{
					// First attach to a running Outlook; a FileNotFoundException mentioning
					// MSCOREE is logged and the attach is retried once, any other one is rethrown.
					try
					{
						outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
					}
					catch (FileNotFoundException e)
					{
						if (!e.Message.Contains("MSCOREE"))
						{
							throw;
						}
						ApplicationLog.WriteError(e);
						outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
					}
				}
				catch (COMException e)
				{
					ApplicationLog.WriteError(e);
					outlookApp = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
				}

				// This object is used only for GetFolderFromID when a calendar has an explicit id.
				var outlookSession = outlookApp.GetType().InvokeMember(
					StringTable.GetString(38783),
					System.Reflection.BindingFlags.GetProperty,
					null,
					outlookApp,
					Array.Empty<object>());

				// Get current profile from outlook
				var mapiNamespace = outlookApp.GetType().InvokeMember(
					"GetNamespace",
					System.Reflection.BindingFlags.InvokeMethod,
					null,
					outlookApp,
					new object[1] { "MAPI" });

				// Retrieve categories
				var events = new List<Activity>();
				// Holds the category groups plus, after SetDefaultGroup below, the group of the
				// calendar currently being read.
				var outlookGroups = new OutlookGroups();
				// A COMException while reading categories is swallowed, so import continues with
				// no category groups and every item falls back to its calendar group.
				try
				{
					var outlookCategories = (System.Collections.IEnumerable)mapiNamespace.GetType().InvokeMember(
						"Categories",
						System.Reflection.BindingFlags.GetProperty,
						null,
						mapiNamespace,
						Array.Empty<object>());
					foreach (var entry in outlookCategories)
					{
						var group = getNewGroup();
						group.DisplayName = entry.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, entry, new object[] { }).ToString();
						// MapOutlookColorToColor throws ArgumentOutOfRangeException for a value
						// outside 0 to 25, and the COMException handler below does not catch that.
						group.Color =
							OutlookGroups.MapOutlookColorToColor(
								(int)
									entry.GetType().InvokeMember("Color", System.Reflection.BindingFlags.GetProperty, null, entry, new object[] { }));
						// DisplayName doubles as SourceId and DisplayKey because GetGroup later
						// matches categories by DisplayName.
						group.SourceId = group.DisplayName;
						group.DisplayKey = group.DisplayName;
						outlookGroups.Add(group);
					}
					System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookCategories);
				}
				catch (COMException)
				{
				}

				// Keeps items that overlap the range, starting no later than to and ending no
				// earlier than from; built once and reused for every calendar.
				var restriction = $@"((""urn:schemas:calendar:dtstart"" <= N'{to.ToString(StringTable.GetString(38019))}' AND ""urn:schemas:calendar:dtend"" >= N'{from.ToString(StringTable.GetString(38019))}'))";

				// for each collection
				foreach (var outlookCalendar in outlookCalendars)
				{
					object calendar;
					// A null id means the profile's default calendar; otherwise the id is a folder
					// entry id as produced by GetAllCalendarFolders.
					if (outlookCalendar.OutlookCalendarId == null)
						calendar = mapiNamespace.GetType().InvokeMember("GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, null, mapiNamespace, new object[] { 9 });
					else
						calendar = outlookSession.GetType().InvokeMember("GetFolderFromID", System.Reflection.BindingFlags.InvokeMethod, null, outlookSession, new object[] { outlookCalendar.OutlookCalendarId });
					var items = calendar.GetType().InvokeMember("Items", System.Reflection.BindingFlags.InvokeMethod, null, calendar, null);
					var calendarGroup = getNewGroup();
					calendarGroup.Color = outlookCalendar.Color;
					calendarGroup.DisplayName = outlookCalendar.Name;
					calendarGroup.DisplayKey = calendarGroup.DisplayName;
					calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;
					// Replaces the previous calendar's group, so uncategorized items land in the
					// group of the calendar being read.
					outlookGroups.SetDefaultGroup(calendarGroup);
					// Sort and IncludeRecurrences are set before Restrict so that the restricted
					// collection yields individual occurrences of recurring series in ascending
					// Start order.
					items.GetType().InvokeMember("Sort", System.Reflection.BindingFlags.InvokeMethod, null, items, new object[] { "[Start]", false });
					items.GetType().InvokeMember("IncludeRecurrences", System.Reflection.BindingFlags.SetProperty,
						null, items, new object[] { true }); // show included recurrences

					var calendarItems = items.GetType().InvokeMember("Restrict",
						System.Reflection.BindingFlags.InvokeMethod, null, items, new object[] { restriction });

					// Keyed by lowercased title and reset per calendar, so "Standup" and "standup"
					// share one group named after the first one seen.
					var dictGroups = new Dictionary<string, Group>();
					var calendarItem = calendarItems.GetType().InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod, null, calendarItems, null);
					while (calendarItem != null)
					{
						DateTime start = (DateTime)calendarItem.GetType().InvokeMember("Start", System.Reflection.BindingFlags.GetProperty, null, calendarItem, null);
						DateTime end = (DateTime)calendarItem.GetType().InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, calendarItem, null);
						bool isAllDayEvent = (bool)calendarItem.GetType().InvokeMember("AllDayEvent", System.Reflection.BindingFlags.GetProperty, null, calendarItem, null);

						// Timed items are re-checked here; with from 09:00 and to 17:00, an
						// 08:00–10:00 item is kept, a 17:30–18:00 item is skipped, and any item
						// with start equal to end is skipped; all-day items bypass these checks
						// and face only the test that follows.
						var skip = false;
						if (!isAllDayEvent)
						{
							if (start > to)
								skip = true;

							if (end < from)
								skip = true;

							if (start >= end)
							{
								// In this case event cannot be displayed at all
								skip = true;
							}
						}

						// No event must start after given time interval
						if (isAllDayEvent && start.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift))
							skip = true;

						if (!skip)
						{
							var title = calendarItem.GetType().InvokeMember("Subject", System.Reflection.BindingFlags.GetProperty, null, calendarItem, null).ToString();
							var organizer = calendarItem.GetType().InvokeMember("Organizer", System.Reflection.BindingFlags.GetProperty, null, calendarItem, null).ToString();
							// The entry id becomes the activity's SourceId.
							var eventid = calendarItem.GetType().InvokeMember("entryid", System.Reflection.BindingFlags.GetProperty, null, calendarItem, null).ToString();
							var location = calendarItem.GetType().InvokeMember("Location", System.Reflection.BindingFlags.GetProperty, null, calendarItem, null).ToString();
							var description = calendarItem.GetType().InvokeMember("Body", System.Reflection.BindingFlags.GetProperty, null, calendarItem, null).ToString();
							var categories = calendarItem.GetType().InvokeMember("Categories", System.Reflection.BindingFlags.GetProperty, null, calendarItem, null).ToString();

							var activity = getNewActivity();
							activity.SourceId = eventid;
							// For example, subject "Review" and organizer "Team Lead" give "Review
							// (Team Lead)"; an empty organizer leaves the subject alone.
							activity.DisplayName = title +
							                       (!string.IsNullOrEmpty(organizer) ? " (" + organizer + ")" : "");

							// Find group for event
							if (useCategories)
							{
								// The first category of the item picks the group, falling back to
								// this calendar's group.
								activity.Group = outlookGroups.GetGroup(categories);
							}
							else
							{
								var groupName = title;
								if (!dictGroups.ContainsKey(groupName.ToLower()))
								{
									var group = getNewGroup();
									group.DisplayName = groupName;
									group.DisplayKey = group.DisplayName;
									group.Color = RandomColorGenerator.GetRandomColor(groupName);
									group.SourceId = groupName;
									dictGroups.Add(groupName.ToLower(), group);
								}
								activity.Group = dictGroups[groupName.ToLower()];
							}
							activity.TooltipDescription = String.Empty;
							// Location "Room 1" with body "Agenda" gives "Location: Room 1", a
							// newline, then "Agenda"; a body alone is used as is; neither leaves
							// it empty.
							if (!string.IsNullOrEmpty(location) || !string.IsNullOrEmpty(description))
							{
								activity.TooltipDescription = !string.IsNullOrEmpty(location)
									? "Location: " + location + (!string.IsNullOrEmpty(description) ? Environment.NewLine + description : "")
									: description;
							}
							// Details must be computed from the plain text before the next line
							// overwrites TooltipDescription with its formatted form.
							activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription( activity.TooltipDescription );
							activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription( activity.TooltipDescription );

							// All-day items span the whole requested range and are marked
							// inactive; timed items are clipped to it, so 08:00–10:00 with from
							// 09:00 becomes 09:00–10:00.
							if (isAllDayEvent)
							{
								activity.StartTime = from;
								activity.EndTime = to;
								activity.IsActive = false;
							}
							else
							{
								activity.StartTime = from > start ? from : start;
								activity.EndTime = to < end ? to : end;
							}

							events.Add(activity);
						}

						// The current item is released before GetNext replaces the reference;
						// GetNext returns null after the last item, ending the loop.
						Marshal.ReleaseComObject(calendarItem);
						// FIND NEXT ONE
						calendarItem = calendarItems.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, calendarItems, null);
					}
					Marshal.ReleaseComObject(items);
					Marshal.ReleaseComObject(calendar);
				}
				Marshal.ReleaseComObject(mapiNamespace);
				Marshal.ReleaseComObject(outlookSession);
				return events.ToArray();
			}
			finally
			{
				// Null when acquiring the application failed before assignment.
				if (outlookApp != null)
					Marshal.ReleaseComObject(outlookApp);
			}
		}

		/// <summary>
		/// Unlike GetEvents, this always starts an instance through CreateInstance rather than
		/// attaching first, then starts the recursion at level 0 with an empty parent path.
		/// </summary>
		public static List<OutlookCalendarFolder> GetAllCalendarFolders() {
			object outlookApp = null;
			try {
				outlookApp = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
				var mapiNamespace = outlookApp.GetType().InvokeMember(StringTable.GetString(37394), System.Reflection.BindingFlags.GetProperty, null, outlookApp, System.Array.Empty<object>());
				var olFolders = mapiNamespace.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty, null, mapiNamespace, System.Array.Empty<object>());

				var calendarFolders = new List<OutlookCalendarFolder>();
				GetSubFolders(calendarFolders, "", olFolders, 0);
				Marshal.ReleaseComObject(mapiNamespace);
				Marshal.ReleaseComObject(olFolders);
				return calendarFolders;
			} finally {
				if (outlookApp != null)
					Marshal.ReleaseComObject(outlookApp);
			}
		}

		/// <summary>
		/// Paths join folder names with "/", e.g. "Mailbox", then "Mailbox/Calendar", then
		/// "Mailbox/Calendar/Team". Folders with DefaultItemType 1 are recorded and descended at
		/// any depth. Other folders are descended only at levels 0 and 1, so a non-calendar folder
		/// at level 2 is not searched.
		/// </summary>
		private static void GetSubFolders(List<OutlookCalendarFolder> calendarFolders, string parentPath, object olFolders, int level) {
			var olFolder = olFolders.GetType().InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod, null, olFolders, null);
			while (olFolder != null) {
				try {
					var olType = olFolder.GetType().InvokeMember("DefaultItemType", System.Reflection.BindingFlags.GetProperty, null, olFolder, System.Array.Empty<object>());
					var olName = olFolder.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, olFolder, System.Array.Empty<object>());
					if ((int)olType == 1) {
						var olEntryId = olFolder.GetType().InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty, null, olFolder, System.Array.Empty<object>());
						// The id stored is the folder's own entry id, which GetFolderFromID opens.
						calendarFolders.Add(new OutlookCalendarFolder { Name = string.IsNullOrEmpty(parentPath) ? olName.ToString() : parentPath + "/" + (olName != null ? olName.ToString() : null), Id = olEntryId.ToString() });
					}
					// Shared calendar will ahve item type 1 and folders = null, so next will throw null exception
					var olSubFolders = olFolder.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty, null, olFolder, System.Array.Empty<object>());
					if ((int)olType == 1 || level <= 1)
						GetSubFolders(calendarFolders, string.IsNullOrEmpty(parentPath) ? olName.ToString() : parentPath + "/" + (olName != null ? olName.ToString() : null), olSubFolders, level + 1);
					Marshal.ReleaseComObject(olSubFolders);
				} catch (Exception ex) {
					ApplicationLog.WriteError(ex);
				} finally {
					Marshal.ReleaseComObject(olFolder);
					olFolder = olFolders.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, olFolders, System.Array.Empty<object>());
				}
			}
		}
	}
}
