/*
 * Holds one shared HttpClient for the add-in. GetClient creates it lazily with a four-second
 * timeout, and SetProxy replaces it with a client whose handler routes through the given proxy.
 */
using System;
using System.Net.Http;

namespace TelmeLix.Common
{
  public static class Http
  {
    private static HttpClient httpClient;
    private static HttpClientHandler httpClientHandler;

    /// <summary>
    /// A null proxyUri changes nothing. Otherwise the new client keeps HttpClient's default
    /// timeout, and callers already holding the old client keep using it.
    /// </summary>
    public static void SetProxy(Uri proxyUri)
    {
      if (proxyUri != null)
      {
        httpClientHandler = new HttpClientHandler()
        {
          Proxy = new System.Net.WebProxy
          {
            Address = proxyUri,
            BypassProxyOnLocal = false,
            UseDefaultCredentials = false
          }
        };
        if (proxyUri.UserInfo.HasValue())
        {
          httpClientHandler.Proxy.Credentials = new System.Net.NetworkCredential(proxyUri.GetUsername(), proxyUri.GetPassword());
        }
        httpClient = new HttpClient(httpClientHandler);
      }
    }

    public static HttpClient GetClient()
    {
      if (httpClient == null)
      {
        httpClient = new HttpClient()
        {
          Timeout = TimeSpan.FromSeconds(4)
        };
      }

      return httpClient;
    }
  }
}
