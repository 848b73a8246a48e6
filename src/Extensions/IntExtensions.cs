namespace TelmeLix.Extensions
{
	public static class IntExtensions
	{
		/// <summary>
		/// True when value is a whole multiple of divisor, e.g. 60 of 30 but not 45.
		/// </summary>
		public static bool IsMod(this int value, int divisor)
		{
			return value % divisor == 0;
		}
	}
}
