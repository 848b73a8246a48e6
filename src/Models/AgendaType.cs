namespace TelmeLix.Models
{
	/// <summary>
	/// Agenda formats, valued from plain to richest so a descending walk tries Rtf, then Html,
	/// then Txt.
	/// </summary>
	public enum AgendaType
	{
		Txt = 0,
		Html = 1,
		Rtf = 2
	}
}
