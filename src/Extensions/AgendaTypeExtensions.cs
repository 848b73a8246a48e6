using System;
using TelmeLix.Models;

namespace TelmeLix.Extensions
{
	public static class AgendaTypeExtensions
	{
		/// <summary>
		/// The file extension, without the dot, under which an agenda of this type is stored.
		/// </summary>
		public static string ToFileExtension(this AgendaType type)
		{
			switch (type)
			{
				case AgendaType.Txt:
					return "txt";
				case AgendaType.Html:
					return "html";
				case AgendaType.Rtf:
					return "rtf";
				default:
					throw new ArgumentOutOfRangeException(nameof(type), type, @"Unknown agenda type");
			}
		}
	}
}
