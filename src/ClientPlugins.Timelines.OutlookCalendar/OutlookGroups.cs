/*
 * Keeps the groups that imported calendar items can belong to: category groups plus one
 * replaceable default group. It also maps Outlook's numeric category colors to colors and resolves
 * an item's category string to a group. The importer fills the category groups first, then calls
 * SetDefaultGroup once per calendar before any GetGroup lookup, because GetGroup throws while no
 * default is set.
 */
#pragma warning disable CS1591, CS1573, CS0419, CS8603

using System;
using System.Collections.Generic;
using System.Linq;

using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar {
	/// <summary>
	/// A list of groups whose lookups match linearly on DisplayName.
	/// </summary>
	public class OutlookGroups : List<Group> {
		private Group defaultGroup;

		public Group DefaultGroup => defaultGroup;

		/// <summary>
		/// Removing the previous default before adding the new one means successive calendars
		/// replace rather than accumulate their groups in the list.
		/// </summary>
		public void SetDefaultGroup(Group defaultGroup) {
			if (Contains(DefaultGroup))
				Remove(DefaultGroup);
			this.defaultGroup = defaultGroup;
			Add(this.defaultGroup);
		}

		/// <summary>
		/// Accepts only 0 to 25, each mapped to an RGB triple from ConstantPool; several cases
		/// reuse the same entries, and cases 13 to 15 pass one value for all three channels, giving
		/// shades of gray; any other input throws ArgumentOutOfRangeException.
		/// </summary>
		public static int MapOutlookColorToColor(int outlookColor) {
			switch (outlookColor) {
				case 0:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(4), (byte)ConstantPool.GetInt(5), (byte)ConstantPool.GetInt(6));
				case 1:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(7), (byte)ConstantPool.GetInt(8), (byte)ConstantPool.GetInt(9));
				case 2:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(10), (byte)ConstantPool.GetInt(11), (byte)ConstantPool.GetInt(12));
				case 3:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(13), (byte)ConstantPool.GetInt(14), (byte)ConstantPool.GetInt(15));
				case 4:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(16), (byte)ConstantPool.GetInt(17), (byte)ConstantPool.GetInt(18));
				case 5:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(19), (byte)ConstantPool.GetInt(20), (byte)ConstantPool.GetInt(21));
				case 6:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(22), (byte)ConstantPool.GetInt(23), (byte)ConstantPool.GetInt(24));
				case 7:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(25), (byte)ConstantPool.GetInt(26), (byte)ConstantPool.GetInt(27));
				case 8:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(28), (byte)ConstantPool.GetInt(29), (byte)ConstantPool.GetInt(30));
				case 9:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(31), (byte)ConstantPool.GetInt(8), (byte)ConstantPool.GetInt(32));
				case 10:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(33), (byte)ConstantPool.GetInt(34), (byte)ConstantPool.GetInt(35));
				case 11:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(33), (byte)ConstantPool.GetInt(36), (byte)ConstantPool.GetInt(23));
				case 12:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(37), (byte)ConstantPool.GetInt(38), (byte)ConstantPool.GetInt(39));
				case 13:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(40), (byte)ConstantPool.GetInt(40), (byte)ConstantPool.GetInt(40));
				case 14:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(41), (byte)ConstantPool.GetInt(41), (byte)ConstantPool.GetInt(41));
				case 15:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(42), (byte)ConstantPool.GetInt(42), (byte)ConstantPool.GetInt(42));
				case 16:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(43), (byte)ConstantPool.GetInt(44), (byte)ConstantPool.GetInt(45));
				case 17:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(32), (byte)ConstantPool.GetInt(46), (byte)ConstantPool.GetInt(47));
				case 18:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(48), (byte)ConstantPool.GetInt(49), (byte)ConstantPool.GetInt(50));
				case 19:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(51), (byte)ConstantPool.GetInt(52), (byte)ConstantPool.GetInt(3));
				case 20:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(53), (byte)ConstantPool.GetInt(15), (byte)ConstantPool.GetInt(54));
				case 21:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(55), (byte)ConstantPool.GetInt(56), (byte)ConstantPool.GetInt(57));
				case 22:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(58), (byte)ConstantPool.GetInt(59), (byte)ConstantPool.GetInt(60));
				case 23:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(61), (byte)ConstantPool.GetInt(62), (byte)ConstantPool.GetInt(63));
				case 24:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(64), (byte)ConstantPool.GetInt(65), (byte)ConstantPool.GetInt(66));
				case 25:
					return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(67), (byte)ConstantPool.GetInt(68), (byte)ConstantPool.GetInt(37));
				default:
					throw new ArgumentOutOfRangeException("outlookColor");
			}
		}

		/// <summary>
		/// Only the first entry of a semicolon-separated list counts: "Work; Travel" yields "Work",
		/// which must equal a group's DisplayName exactly, case included. A null or empty string,
		/// an unmatched name, or a leading empty entry such as "; Work" returns the default group.
		/// </summary>
		public Group GetGroup(string categories) {
			if (DefaultGroup == null)
				throw new Exception("Default group must be set first.");
			if (string.IsNullOrEmpty(categories))
				return this.DefaultGroup;
			var firstCategory = categories.Split(new[] { ';' }, StringSplitOptions.None).First().Trim();
			var group = this.FirstOrDefault(g => g.DisplayName == firstCategory);
			return group ?? this.DefaultGroup;
		}
	}
}
