/*
 * An empty marker attribute placed on the diagnostic-only settings properties.
 */
using System;

namespace TelmeLix.Models
{
	public class IsDebugAttribute : Attribute
	{
	}
}
