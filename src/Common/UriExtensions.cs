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
            var up = uri.UserInfo.Split(':');
            if (up.Length == 0)
            {
                return string.Empty;
            }
            return up[0];
        }
        public static string GetPassword(this Uri uri)
        {
            if (uri == null || string.IsNullOrWhiteSpace(uri.UserInfo))
            {
                return string.Empty;
            }
            var up = uri.UserInfo.Split(':');
            if (up.Length <= 1)
            {
                return string.Empty;
            }
            return up[1];
        }
    }
}
