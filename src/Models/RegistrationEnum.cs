using System;

namespace TelmeLix.Models
{
	/// <summary>
	/// Licence state of the add-in. Error and Unregistered are one value: CheckLicense starts the
	/// trial only while the state is Error after CheckTrial, which answers Unregistered when no
	/// trial was ever set.
	/// </summary>
	[Flags]
	public enum RegistrationEnum
	{
		Error = 0,
		Unregistered = Error,
		Registered = 1,
		Trial = 2,
		TrialGrace = 4,
		Grace = 8,
		Expired = 16,
		/// <summary>
		/// States that offer the Purchase entry; having no flags offers it too.
		/// </summary>
		ShowPurchase = Trial | TrialGrace | Grace | Expired
	}
}
