using System;
using System.Collections.Generic;

namespace TelmeLix.Common
{
  public static class HashsetExtensions
  {
    /// <summary>
    /// HashSet.Add already ignores duplicates; this makes the check explicit, true when it added.
    /// </summary>
    public static bool AddIfNotIn<T>(this HashSet<T> set, T item)
    {
      if(!set.Contains(item))
      {
        return set.Add(item);
      }
      return false;
    }
  }
}
