/*
 * Finds the agenda for the configured serial by trying three sources in turn: a cache file under
 * four hours old, then a download from the cloud, then a cache file of any age. Cache files sit
 * under the common application data folder and are named from a SHA-256 hash of the serial plus an
 * extension for each agenda type. Every lookup walks the agenda types in descending enum order, so
 * the highest-valued type found wins. A downloaded agenda is written to the cache before it is
 * returned.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using TelmeLix.Extensions;
using TelmeLix.Models;

namespace TelmeLix.Common
{
	public static class Agenda
	{
		public const int BINARY_TYPES = 10;

		internal static async Task<AgendaStore> GetAgenda(Settings settings)
		{
			foreach (AgendaType itemType in EnumUtils.GetValuesDescending<AgendaType>())
			{
				if (TryGetCachedAgenda(settings.Serial, itemType, true, out AgendaStore agendaStore))
				{
					return agendaStore;
				}
			}

			// This runs only when no type has a recent cache file.
			var loadedAgenda = await LoadAgendaFromCloudAsync(settings);
			if (loadedAgenda != null)
			{
				loadedAgenda.Filename = SaveCachedAgenda(loadedAgenda.Content, settings.Serial, loadedAgenda.Type);
				return loadedAgenda;
			}

			// The cloud gave nothing or failed, so any cached file is accepted regardless of age;
			// null means no file exists for any type.
			foreach (AgendaType itemType in EnumUtils.GetValuesDescending<AgendaType>())
			{
				if (TryGetCachedAgenda(settings.Serial, itemType, false, out AgendaStore agendaStore))
				{
					return agendaStore;
				}
			}

			return null;
		}

		private static string GetCachedFilename(string productKey, AgendaType type)
		{
			string hashedSerial = Hashing.Sha256(productKey);

			return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelmeLix"), $"{hashedSerial}.{type.ToFileExtension()}");
		}

		internal static string SaveCachedAgenda(byte[] agenda, string productKey, AgendaType type)
		{
			string filename = GetCachedFilename(productKey, type);

			Directory.CreateDirectory(Path.GetDirectoryName(filename));
			File.WriteAllBytes(filename, agenda);
			return filename;
		}

		internal static bool TryGetCachedAgenda(string productKey, AgendaType type, bool checkTime, out AgendaStore agendaStore)
		{
			agendaStore = null;
			string filename = GetCachedFilename(productKey, type);
			if (!File.Exists(filename))
			{
				return false;
			}

			// A file last written before now minus four hours counts as absent, e.g. at 12:00 a
			// file written at 07:59 is skipped.
			if (checkTime && File.GetLastWriteTime(filename) < DateTime.Now.AddHours(-4))
			{
				return false;
			}

			agendaStore = new AgendaStore(GetCachedAgenda(filename), type, filename);
			return true;
		}

		internal static byte[] GetCachedAgenda(string filename)
		{
			if (File.Exists(filename))
			{
				return File.ReadAllBytes(filename);
			}
			return null;
		}

		internal static async Task<AgendaStore> LoadAgendaFromCloudAsync(Settings settings)
		{
			if (settings.Serial.IsNullOrWhiteSpace())
			{
				return null;
			}

			try
			{
				// The serial is lowercased before hashing, so serials that differ only in case
				// share one URL.
				string url = $"https://storage.agenda-cloud.example/settings/{Uri.EscapeDataString(Hashing.Sha256(settings.Serial.ToLowerInvariant()))}";

				foreach (AgendaType itemType in EnumUtils.GetValuesDescending<AgendaType>())
				{
					var response = await Http.GetClient().GetAsync($"{url}.{itemType.ToFileExtension()}");

					if (response.IsSuccessStatusCode)
					{
						return new AgendaStore(await response.Content.ReadAsByteArrayAsync(), itemType);
					}

					// A 404 means only that this type is missing, so the next type is tried; any
					// other failure status ends the search.
					if (response.StatusCode != HttpStatusCode.NotFound)
					{
						return null;
					}
				}

				return null;
			}
			catch (Exception e)
			{
				// Exceptions are logged as warnings and become null, which sends GetAgenda on to
				// the stale-cache fallback.
				await Globals.ThisAddIn.LogEvent(e, ElmahHandler.Severity.Warning);

				return null;
			}
		}
	}
}
