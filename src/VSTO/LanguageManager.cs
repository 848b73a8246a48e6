/*
 * Determines Outlook's UI language once, in the static constructor. It builds a CultureInfo from
 * the language ID and a folder path named after that ID beside the running executable.
 * GetRoomFinderLocalName reads a string resource from a dll in that folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using TelmeLix.WinApi.Imports;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;

namespace TelmeLix.VSTO
{
	/// <summary>
		/// Determines the UI language of the running Outlook instance and reads 
		/// localized strings from Outlook's language specific resource dlls.
		/// </summary>
		public static class LanguageManager
		{
			public static int CurrentLanguageId { get; }

			private static String currentLanguageFolder;

			public static CultureInfo CurrentUICulture { get;}
			
			static LanguageManager()
			{
				// The host process's executable, so the language folder is resolved beside it.
				var executable = Process.GetCurrentProcess().MainModule.FileName;

				var currentApp = new Microsoft.Office.Interop.Outlook.Application();
				CurrentLanguageId = currentApp.LanguageSettings.get_LanguageID(MsoAppLanguageID.msoLanguageIDUI);

				CurrentUICulture = new CultureInfo(CurrentLanguageId);

				// For a language ID of 1033, this is a subfolder named 1033 in the executable's
				// directory.
				currentLanguageFolder = Path.Combine(Path.GetDirectoryName(executable), CurrentLanguageId.ToString());
			}

			public static String GetRoomFinderLocalName()
			{
				// Resource string 470 of UmOutlookStrings.dll in the language folder.
				// AppointmentWindow matches command bars and window titles against it.
				return ResourceManager.GetResourceString(Path.Combine(currentLanguageFolder, "UmOutlookStrings.dll"), 470);
			}
		}
}
