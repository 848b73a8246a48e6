/*
 * A property bag of add-in settings with defaults. Properties tagged IsDebug hold logging and
 * error switches; the rest hold the serial, timing values, menu layout, custom durations, feature
 * toggles and an optional proxy.
 */
using System;
using System.Collections.Generic;

namespace TelmeLix.Models
{
	class Settings
	{
		[IsDebug]
		public bool Error { get; set; } = false;

		[IsDebug]
		public bool Debug { get; set; } = false;

		[IsDebug]
		public string LogFile { get; set; } = null;

		[IsDebug]
		public bool DisableLog { get; set; } = false;

		/// <summary>
		/// While this is null or whitespace, LoadAgendaFromCloudAsync returns null without sending
		/// a request.
		/// </summary>
		public string Serial { get; set; } = null;

		public int Time { get; set; } = 5;

		public int Time2L { get; set; } = 60;

		public int Time2 { get; set; } = 10;

		public int Count { get; set; } = 10;

		public int Interval { get; set; } = 30;

		public MenuTypeEnum MenuType { get; set; } = MenuTypeEnum.FlatList;

		public int MenuTypeGrouping { get; set; } = 1;

		public bool RemoveFromBeginning { get; set; } = false;

		public bool CustomDurationsMenu { get; set; } = true;

		public bool OnlyMenuTimes { get; set; } = false;

		public bool CloudSettings { get; set; } = true;

		public bool DisableOriginal { get; set; } = false;

		public bool IncludeFull { get; set; } = false;

		public bool HideZeroLength { get; set; } = false;

		/// <summary>
		/// This has no initializer, so it stays null until assigned.
		/// </summary>
		public List<SpecificDuration> CustomDurations { get; set; }

		public bool HideDuration { get; set; } = false;

		public bool DisableUpdate { get; set; } = false;

		public bool DisableIcon { get; set; } = false;

		public Uri ProxyServer { get; set; } = null;

		public enum MenuTypeEnum
		{
			/// <summary>
			/// Values start at 1, so default(MenuTypeEnum), which is 0, matches no member.
			/// </summary>
			FlatList = 1,
			Grouped = 2,
			Scrolled = 3,
		}

		public class SpecificDuration
		{
			public int Duration { get; set; }
			public string Name { get; set; }
		}
	}
}
