using System.Windows.Forms;

namespace TelmeLix.Extensions
{
	public static class TimerExtensions
	{
		/// <summary>
		/// Starts the interval over, whether or not the timer was running.
		/// </summary>
		public static void Restart(this Timer timer)
		{
			timer.Stop();
			timer.Start();
		}
	}
}
