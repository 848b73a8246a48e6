/*
 * Holds agenda bytes together with their type and cache path, and renders them as UTF-8 text or
 * RTF bytes.
 */
using System;
using System.Text;
using MarkupConverter;

namespace TelmeLix.Models
{
	public class AgendaStore
	{
		public byte[] Content { get; set; }
		public AgendaType Type { get; set; }

		public string Filename { get; set; }

		public AgendaStore(byte[] content, AgendaType type) : this(content, type, "")
		{
		}

		public AgendaStore(byte[] content, AgendaType type, string filename)
		{
			Content = content;
			Type = type;
			Filename = filename;
		}

		public string ToText()
		{
			return Encoding.UTF8.GetString(Content);
		}

		/// <summary>
		/// Html is decoded as UTF-8, converted, and re-encoded; Txt and Rtf bytes are returned
		/// unchanged; any other type throws.
		/// </summary>
		public byte[] ToRtf()
		{
			switch (Type)
			{
				case AgendaType.Html:
					return Encoding.UTF8.GetBytes(HtmlToRtfConverter.ConvertHtmlToRtf(Encoding.UTF8.GetString(Content)));
				case AgendaType.Txt:
				case AgendaType.Rtf:
					return Content;
				default:
					throw new ArgumentOutOfRangeException(nameof(AgendaType), @"This type cannot be converted to rtf");
			}
		}
	}
}
