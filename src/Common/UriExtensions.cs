/*
 * Reads the user name and password from a URI's user-info part, returning empty strings when the
 * URI is null or has no user info.
 */
using System;

namespace TelmeLix.Common
{
    public static class UriExtensions
    {
        public static string GetUsername(this Uri uri)
        {
            if (uri == null || string.IsNullOrWhiteSpace(uri.UserInfo))
            {
                return string.Empty;
            }
            // Splits at colons: "user:pw" gives user, and user info without a colon is all user
            // name.
            var parts = uri.UserInfo.Split(':');
            if (parts.Length == 0)
            {
                return string.Empty;
            }
            return parts[0];
        }
        public static string GetPassword(this Uri uri)
        {
            if (uri == null || string.IsNullOrWhiteSpace(uri.UserInfo))
            {
                return string.Empty;
            }
            var parts = uri.UserInfo.Split(':');
            // Needs at least two parts, so "user" gives an empty password and "user:pw" gives pw.
            if (parts.Length <= 1)
            {
                return string.Empty;
            }
            return parts[1];
        }
    }
}
