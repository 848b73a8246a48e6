/*
 * Exposes string.IsNullOrWhiteSpace as an extension that can be called on null, and HasValue as
 * its negation.
 */
namespace TelmeLix.Common
{
    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }
        public static bool HasValue(this string s)
        {
            return !s.IsNullOrWhiteSpace();
        }
    }
}
