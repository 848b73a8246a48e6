/*
 * Finds and loads the add-in's Settings. The configuration file path lives in the registry, and
 * settings come from an INI file on disk or from an INI downloaded by the SHA-256 of the product
 * key. Every source is mapped onto a Settings object by FromIniData through reflection.
 * LoadSettingsFromCloudWithCache writes each successful download to a cache file under the common
 * application data folder and reads that file back when the download fails.
 */
using TelmeLix.Models;
using IniParser;
using IniParser.Model;
using IniParser.Parser;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static System.Environment;

namespace TelmeLix.Common
{
  internal static class SettingsRepository
  {
    /// <summary>
    /// The current user's value wins over the machine-wide one. The value is trimmed, and an empty
    /// string means neither key holds it.
    /// </summary>
    public static string GetConfigurationFile()
    {
      using (var optionsKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LorreLia\Oml", false))
      {
        if (optionsKey.TryGetValue("configurationFile", out var result))
        {
          return result.Trim();
        }
      }

      using (var optionsKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LorreLia\Oml", false))
      {
        if (optionsKey.TryGetValue("configurationFile", out var result))
        {
          return result.Trim();
        }
      }

      return "";
    }

    public static void SetConfigurationFile(string filename)
    {
      // The key is created if it does not exist, and an absent value is nothing to delete.
      using (var optionsKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\LorreLia\Oml"))
      {
        if (string.IsNullOrWhiteSpace(filename))
        {
          // Unset
          optionsKey.DeleteValue("configurationFile", false);
        }
        else
        {
          optionsKey.SetValue("configurationFile", filename);
        }
      }
    }
    /// <summary>
    /// A blank argument returns null; any other value is used as a product key for the download,
    /// not as a file path.
    /// </summary>
    public static async Task<Settings> LoadSettings(string productKeyOrFile)
    {
      if (string.IsNullOrWhiteSpace(productKeyOrFile)) { return null; }

      return await LoadSettingsFromCloud(productKeyOrFile);
    }

    public static Settings LoadSettingsFromFile(string filename, out string productKey)
    {
      productKey = null;
      if (string.IsNullOrWhiteSpace(filename)) { return null; }

      if (!System.IO.File.Exists(filename)) { return null; }

      var parser = new FileIniDataParser();
      var data = parser.ReadFile(filename);
      // The serial is trimmed and lowercased here before being handed back; the settings
      // themselves still come from FromIniData.
      if (data["Settings"].ContainsKey("Serial"))
      {
        productKey = data["Settings"]["Serial"].Trim().ToLowerInvariant();
      }

      return FromIniData(data);
    }

    /// <summary>
    /// tries to load settings from cloud using a cache on disk
    /// </summary>
    public static async Task<Settings> LoadSettingsFromCloudWithCache(string productKey, Settings configFileSettings)
    {
      // The cache file name hashes productKey as passed, while LoadIniDataFromCloud hashes its
      // lowercase form, so keys differing only in case share a URL but not a cache file.
      var filename = Hashing.Sha256(productKey);
      var commonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      var folderPath = System.IO.Path.Combine(commonAppDataFolder, "TelmeLix");
      var filePath = System.IO.Path.Combine(folderPath, filename + ".ini");

      var fileParser = new FileIniDataParser();
      var iniData = await LoadIniDataFromCloud(productKey);
      if (iniData != null)
      {
        System.IO.Directory.CreateDirectory(folderPath);
        fileParser.WriteFile(filePath, iniData);

        // Cloud values, downloaded or cached, are applied over configFileSettings, which is
        // changed in place.
        return FromIniData(iniData, configFileSettings);
      }

      // Reached when the download threw or returned a non-success status. With no cached file
      // either, null is returned and configFileSettings is left untouched.
      if(System.IO.File.Exists(filePath))
      {
        iniData = fileParser.ReadFile(filePath);
        return FromIniData(iniData, configFileSettings);
      }

      return null;
    }

    public static async Task<Settings> LoadSettingsFromCloud(string productKey)
    {
      var iniData = await LoadIniDataFromCloud(productKey);
      return iniData == null ? null : FromIniData(iniData);
    }

    /// <summary>
    /// Any exception from ParseUri, including an out-of-range port or a port too long for Int32, is
    /// swallowed and reported as false with uri null.
    /// </summary>
    private static bool TryParseUri(string uristring, out Uri uri)
    {
      uri = null;
      try
      {
        uri = ParseUri(uristring);
        if (uri != null)
        {
          return true;
        }
      }
      catch { }

      return false;
    }

    private static Uri ParseUri(string uri)
    {
      if (uri.IsNullOrWhiteSpace()) { return null; }

      if (uri.StartsWith("//"))
      {
        return new Uri("http:" + uri);
      }
      if (uri.StartsWith("://"))
      {
        return new Uri("http" + uri);
      }

      var m = Regex.Match(uri, @"^([^\/]+):(\d+)(\/*)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
      if (m.Success)
      {
        Console.WriteLine(m.Groups[1].Value);

        var port = Int32.Parse(m.Groups[2].Value);
        if (port <= 65535)
        {
          return new Uri("http://" + uri);
        }
        if (port >= 16777217)
        {
          return new UriBuilder(uri).Uri;
        }

        throw new ArgumentOutOfRangeException("Invalid port or ip long, technically could be local network hostname");
      }

      return new Uri(uri);
    }

    /// <summary>
    /// The download URL uses the SHA-256 of the lowercased key. A non-success status returns null,
    /// and a thrown exception is logged as a warning through Globals.ThisAddIn.LogEvent before
    /// returning null.
    /// </summary>
    private static async Task<IniData> LoadIniDataFromCloud(string productKey)
    {
      try
      {
        var hashSerialKey = Hashing.Sha256(productKey.ToLowerInvariant());
        var settingsUrl = $"https://storage.settingshost.example/settings/{Uri.EscapeDataString(hashSerialKey)}.ini";
        var httpResponse = await Http.GetClient().GetAsync(settingsUrl);

        if (httpResponse.IsSuccessStatusCode)
        {
          var parser = new IniDataParser();
          var contents = await httpResponse.Content.ReadAsStringAsync();
          return parser.Parse(contents);
        }

        return null;
      }
      catch (Exception e)
      {
        await Globals.ThisAddIn.LogEvent(e, ElmahHandler.Severity.Warning);
      }

      return null;
    }

    public static Settings FromIniData(IniData iniData)
    {
      return FromIniData(iniData, new Settings());
    }

    /// <summary>
    /// Every public property of the Settings type is looked up by name in the [Settings] section.
    /// Blank or missing values leave the property unchanged, and baseSettings itself is modified
    /// and returned.
    /// </summary>
    public static Settings FromIniData(IniData iniData, Settings baseSettings)
    {
      var settings = baseSettings;

      var properties = settings.GetType().GetProperties();

      foreach (var property in properties)
      {
        var val = iniData["Settings"][property.Name];
        if (!string.IsNullOrWhiteSpace(val))
        {
          if (property.PropertyType == typeof(string))
          {
            // Exception for serial key...
            if (property.Name.ToLowerInvariant() != "serial" || val.ToLowerInvariant() != "<hidden>")
            {
              property.SetValue(settings, val);
            }
          }

          // An enum accepts a defined number such as "2" or a member name, and names are matched
          // case-sensitively.
          if (property.PropertyType.IsEnum && int.TryParse(val, out var enumval) && (property.PropertyType.IsEnumDefined(enumval)))
          {
            property.SetValue(settings, Enum.ToObject(property.PropertyType, enumval));
          }
          if (property.PropertyType.IsEnum && property.PropertyType.IsEnumDefined(val))
          {
            property.SetValue(settings, Enum.Parse(property.PropertyType, val));
          }

          // Booleans accept "true" or "false" in any case, then any integer, where "0" is false
          // and "5" is true.
          if (property.PropertyType == typeof(bool) && bool.TryParse(val, out var boolval))
          {
            property.SetValue(settings, boolval);
          }
          else if (property.PropertyType == typeof(bool) && int.TryParse(val, out var intval))
          {
            property.SetValue(settings, intval != 0);
          }

          if (property.PropertyType == typeof(int) && int.TryParse(val, out var intval2))
          {
            property.SetValue(settings, intval2);
          }

          if (property.PropertyType == typeof(Uri) && TryParseUri(val, out var urival))
          {
            property.SetValue(settings, urival);
          }

          if (property.PropertyType == typeof(List<Settings.SpecificDuration>))
          {
            // durations has a specific format
            var list = new List<Settings.SpecificDuration>();
            // Entries are duration:name pairs joined by '&', with the name URL-escaped.
            // "15:Lunch&x:y&45" yields only 15 for Lunch, since "x" is not a number and "45" has
            // no name.
            foreach (var entry in val.Split('&'))
            {
              var parts = entry.Split(':');
              // An entry without ':' has no name and is skipped, like one without a leading number.
              if (parts.Length > 1 && int.TryParse(parts[0], out var duration))
              {
                list.Add(new Settings.SpecificDuration() { Name = Uri.UnescapeDataString(parts[1]), Duration = duration });
              }
            }

            // The list is replaced even when no entry parsed, which leaves an empty list.
            property.SetValue(settings, list);
          }
        }
      }

      return settings;
    }


  }
}
