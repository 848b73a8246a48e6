using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace TelmeLix.Common
{
  /// <summary>
  /// Builds and posts error reports to the elmah.io v3 messages endpoint through the shared client
  /// from Http, so any proxy set there is used.
  /// </summary>
  public class ElmahHandler
  {
    /// <summary>
    /// Logs exceptions in Elmah.IO
    /// </summary>
    /// <param name="logid">The log-id that we log to</param>
    /// <param name="apiKey">The API-key for the log</param>
    /// <param name="exception">The exception to log</param>
    public static Task LogError(Guid logid, string apiKey, Exception exception)
    {
      return Log(logid, apiKey, exception, Severity.Error);
    }

    /// <summary>
    /// Logs a warning in Elmah.IO
    /// </summary>
    /// <param name="logid">The log-id that we log to</param>
    /// <param name="apiKey">The API-key for the log</param>
    /// <param name="exception">The exception to log</param>
    public static Task LogWarning(Guid logid, string apiKey, Exception exception)
    {
      return Log(logid, apiKey, exception, Severity.Warning);
    }

    /// <summary>
    /// logs an exception in Elmah with the given severity
    /// </summary>
    public static async Task Log(Guid logid, string apiKey, Exception exception, Severity severity)
    {
      // Fields are sent form-encoded; keys must match the names the endpoint expects.
      var data = new Dictionary<string, string>();
      var version = Globals.ThisAddIn.GetType().Assembly.GetName().Version;
      if (ApplicationDeployment.IsNetworkDeployed)
      {
        data.Add("version", version.ToString() + "-ClickOnce");
      }
      else
      {
        data.Add("version", version.ToString() + "-MSI");
      }
      data.Add("application", "TelmeLix - Windows Addin");
      // Round-trip "O" format keeps the UTC offset, e.g. "2020-01-02T03:04:05.0000000Z".
      data.Add("dateTime", DateTime.UtcNow.ToString("O"));
      data.Add("title", exception.Message);
      data.Add("severity", severity.ToString());
      // ToString includes the stack trace and inner exceptions, unlike Message.
      data.Add("detail", exception.ToString());
      data.Add("type", exception.GetType().Name);

      // The "D" format writes the log id as 32 hex digits with hyphens and no braces.
      var request = new HttpRequestMessage(HttpMethod.Post, $"https://api.elmah.io/v3/messages/{logid:D}")
      {
        Content = new FormUrlEncodedContent(data)
      };
      request.Headers.Add("api_key", apiKey);

      // The response is only disposed; a failed status is not checked, so rejected reports go
      // unnoticed.
      using (var response = await Http.GetClient().SendAsync(request))
      {
      }
    }

    public enum Severity
    {
      Fatal = 0,
      Error = 1,
      Warning = 2
    }
  }
}
