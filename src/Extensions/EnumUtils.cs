using System;
using System.Collections.Generic;
using System.Linq;

namespace TelmeLix.Extensions
{
	public static class EnumUtils
	{
		/// <summary>
		/// The enum's values from highest to lowest.
		/// </summary>
		public static IEnumerable<T> GetValuesDescending<T>() where T : struct, Enum
		{
			return Enum.GetValues(typeof(T)).Cast<T>().OrderByDescending(v => v);
		}
	}
}
