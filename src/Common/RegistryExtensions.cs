/*
 * Reads typed values from a registry key. A null key or an absent value yields false, zero, null
 * or the given default instead of throwing.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Linq;

namespace TelmeLix.Common
{
  internal static class RegistryExtensions
  {
    public static bool TryGetValue(this RegistryKey key, string name, IFormatProvider formatProvider, out decimal result)
    {
      result = 0;

      var configValue = key?.GetValue(name) as string;
      if (configValue != null)
      {
        // With the invariant culture a comma is taken as the decimal point, so "1,5" becomes "1.5"
        // and parses as 1.5.
        if (formatProvider == CultureInfo.InvariantCulture)
        {
          configValue = configValue.Replace(",", ".");
        }

        return decimal.TryParse(configValue, NumberStyles.Any, formatProvider, out result);
      }

      return false;
    }

    public static bool TryGetValueInt(this RegistryKey key, string name, out int result)
    {
      result = 0;

      // GetValueKind throws if the value name does not exist under an open key, so it is asked
      // only for a value that is there.
      var valuekind = key?.GetValue(name) == null ? null : (RegistryValueKind?)key.GetValueKind(name);
      if (valuekind != null)
      {
        // A DWORD is converted directly and a string such as "42" is parsed. Any other kind, such
        // as a QWORD or binary value, returns false with result 0.
        switch (valuekind)
        {
          case RegistryValueKind.DWord:
            result = Convert.ToInt32(key.GetValue(name));
            return true;
          case RegistryValueKind.String:
            return int.TryParse((key.GetValue(name) as string), out result);
        }
      }

      return false;
    }

    public static bool TryGetValue(this RegistryKey key, string name, out string result)
    {
      result = key?.GetValue(name) as string;

      return result != null;
    }

    public static string GetValueOrDefault(this RegistryKey key, string name, string defaultValue)
    {
      if (key != null)
      {
        // A value stored with a non-string kind comes back as null here, not as the default.
        return key.GetValue(name, defaultValue) as string;
      }

      return defaultValue;
    }
  }
}
