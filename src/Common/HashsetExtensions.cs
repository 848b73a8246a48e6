using System;
using System.Collections.Generic;

namespace TelmeLix.Common
{
  public static class HashsetExtensions
  {
    /// <summary>
    /// HashSet.Add already ignores duplicates; this only makes the check explicit.
    /// </summary>
    public static void AddIfNotIn<T>(this HashSet<T> set, T item)
    {
      if(!set.Contains(item))
      {
        set.Add(item);
      }
    }
  }
}
