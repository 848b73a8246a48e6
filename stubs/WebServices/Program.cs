// Stands in for the four web services the add-in calls over HTTPS: the cloud settings store
// (storage.settingshost.example), the agenda store (storage.agenda-cloud.example), the licensing
// service (licensing.example) and the elmah.io error log (api.elmah.io). It is an HTTP proxy on
// 127.0.0.1 that the add-in reaches through its ProxyServer setting: it accepts CONNECT host:443
// for those four hosts, ends TLS there with a certificate for them (made by setup-ca.sh) and
// answers the requests inside the tunnel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WebServices
{
  internal static class Program
  {
    private const string SettingsHost = "storage.settingshost.example";
    private const string AgendaHost = "storage.agenda-cloud.example";
    private const string LicensingHost = "licensing.example";
    private const string ElmahHost = "api.elmah.io";

    private static readonly string[] Hosts = { SettingsHost, AgendaHost, LicensingHost, ElmahHost };

    // A file name in /settings/: the add-in asks for the SHA-256 hex of the key plus an extension.
    private static readonly Regex SettingsPath = new Regex(@"^/settings/([A-Za-z0-9_-]+)\.([a-z]+)$");
    private static readonly Regex MessagesPath = new Regex(@"^/v3/messages/([^/]+)$");

    private static string dataDir;
    private static string logFile;
    private static X509Certificate2 certificate;
    private static readonly object LogLock = new object();

    private static int Main(string[] args)
    {
      int port = -1;
      string pfx = null;
      string pfxPassword = string.Empty;
      for (int i = 0; i + 1 < args.Length; i += 2)
      {
        switch (args[i])
        {
          case "--port": port = int.Parse(args[i + 1]); break;
          case "--data": dataDir = Path.GetFullPath(args[i + 1]); break;
          case "--log": logFile = Path.GetFullPath(args[i + 1]); break;
          case "--pfx": pfx = args[i + 1]; break;
          case "--pfx-password": pfxPassword = args[i + 1]; break;
          default:
            Console.Error.WriteLine($"unknown argument {args[i]}");
            return 2;
        }
      }
      if (port < 0 || dataDir == null || logFile == null || pfx == null || args.Length % 2 != 0)
      {
        Console.Error.WriteLine("usage: WebServices.exe --port N --data DIR --log FILE --pfx FILE [--pfx-password P]");
        return 2;
      }

      certificate = new X509Certificate2(pfx, pfxPassword);
      if (!certificate.HasPrivateKey)
      {
        Console.Error.WriteLine($"{pfx} holds no private key");
        return 2;
      }

      var listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      Console.WriteLine($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
      Console.Out.Flush();

      while (true)
      {
        var client = listener.AcceptTcpClient();
        new Thread(() => Serve(client)) { IsBackground = true }.Start();
      }
    }

    /// <summary>One proxy connection: a CONNECT to one of the four hosts, then the tunnelled requests.</summary>
    private static void Serve(TcpClient client)
    {
      using (client)
      {
        try
        {
          var network = client.GetStream();
          var proxyRequest = ReadHead(network);
          if (proxyRequest == null)
          {
            return;
          }
          var parts = proxyRequest[0].Split(' ');
          var target = parts.Length == 3 ? parts[1].ToLowerInvariant() : string.Empty;
          var host = target.EndsWith(":443") ? target.Substring(0, target.Length - 4) : null;
          if (parts[0] != "CONNECT" || !Hosts.Contains(host))
          {
            WriteResponse(network, 403, "Forbidden", "text/plain; charset=utf-8",
              Encoding.UTF8.GetBytes($"This proxy only tunnels to port 443 of {string.Join(", ", Hosts)}.\n"), true);
            return;
          }

          var established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
          network.Write(established, 0, established.Length);
          network.Flush();

          using (var tls = new SslStream(network, false))
          {
            tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
            Console.Error.WriteLine($"CONNECT {host}:443 ({tls.SslProtocol})");
            // Keep-alive: one request after the other until the client closes or asks to close.
            while (true)
            {
              var head = ReadHead(tls);
              if (head == null)
              {
                return;
              }
              var headers = ParseHeaders(head);
              if (headers.TryGetValue("expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
              {
                var cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                tls.Write(cont, 0, cont.Length);
                tls.Flush();
              }
              var body = ReadBody(tls, headers);
              var close = headers.TryGetValue("connection", out var connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase);
              var line = head[0].Split(' ');
              Answer(tls, host, line[0], line.Length > 1 ? line[1] : "/", headers, body, close);
              if (close)
              {
                return;
              }
            }
          }
        }
        catch (Exception e)
        {
          // A broken or malformed connection ends only that connection.
          Console.Error.WriteLine($"connection ended: {e.GetType().Name}: {e.Message}");
        }
      }
    }

    private static void Answer(Stream stream, string host, string method, string target, Dictionary<string, string> headers, byte[] body, bool close)
    {
      var query = target.IndexOf('?');
      var path = query < 0 ? target : target.Substring(0, query);
      Console.Error.WriteLine($"{method} https://{host}{target}");

      switch (host)
      {
        case SettingsHost:
          ServeFile(stream, method, path, "settings", new[] { "ini" }, close);
          return;
        case AgendaHost:
          ServeFile(stream, method, path, "agendas", new[] { "rtf", "html", "txt" }, close);
          return;
        case LicensingHost:
          if (path == "/api/License/Check")
          {
            // The stand-in licensing service makes no keys and accepts none.
            WriteText(stream, 403, "Forbidden", "Licence check refused: the stand-in licensing service issues no licences.\n", close);
          }
          else
          {
            WriteText(stream, 404, "Not Found", "Not found.\n", close);
          }
          return;
        case ElmahHost:
          var match = MessagesPath.Match(path);
          if (!match.Success || !Guid.TryParse(match.Groups[1].Value, out _))
          {
            WriteText(stream, 404, "Not Found", "Not found.\n", close);
          }
          else if (method != "POST")
          {
            WriteText(stream, 405, "Method Not Allowed", "Only POST is accepted here.\n", close);
          }
          else if (!headers.TryGetValue("content-type", out var type) || !type.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
          {
            WriteText(stream, 415, "Unsupported Media Type", "Expected application/x-www-form-urlencoded.\n", close);
          }
          else
          {
            AppendReport(path, Encoding.UTF8.GetString(body));
            WriteResponse(stream, 201, "Created", null, new byte[0], close);
          }
          return;
      }
    }

    /// <summary>GET /settings/NAME.EXT answered from DATA/folder/NAME.EXT for the extensions this host serves.</summary>
    private static void ServeFile(Stream stream, string method, string path, string folder, string[] extensions, bool close)
    {
      if (method != "GET")
      {
        WriteText(stream, 405, "Method Not Allowed", "Only GET is accepted here.\n", close);
        return;
      }
      var match = SettingsPath.Match(path);
      var file = match.Success && extensions.Contains(match.Groups[2].Value)
        ? Path.Combine(dataDir, folder, match.Groups[1].Value + "." + match.Groups[2].Value)
        : null;
      if (file == null || !File.Exists(file))
      {
        WriteText(stream, 404, "Not Found", "The specified blob does not exist.\n", close);
        return;
      }
      string type;
      switch (match.Groups[2].Value)
      {
        case "html": type = "text/html; charset=utf-8"; break;
        case "rtf": type = "application/rtf"; break;
        default: type = "text/plain; charset=utf-8"; break;
      }
      WriteResponse(stream, 200, "OK", type, File.ReadAllBytes(file), close);
    }

    /// <summary>Appends one record: the path, then each posted field decoded; continuation lines are indented.</summary>
    private static void AppendReport(string path, string form)
    {
      var record = new StringBuilder();
      record.Append("POST ").Append(path).Append('\n');
      foreach (var pair in form.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
      {
        var eq = pair.IndexOf('=');
        var name = Decode(eq < 0 ? pair : pair.Substring(0, eq));
        var value = eq < 0 ? string.Empty : Decode(pair.Substring(eq + 1));
        record.Append(name).Append(": ")
          .Append(value.Replace("\r\n", "\n").Replace("\n", "\n  ")).Append('\n');
      }
      record.Append('\n');
      lock (LogLock)
      {
        File.AppendAllText(logFile, record.ToString(), new UTF8Encoding(false));
      }
    }

    private static string Decode(string formValue)
    {
      return Uri.UnescapeDataString(formValue.Replace('+', ' '));
    }

    private static void WriteText(Stream stream, int status, string reason, string text, bool close)
    {
      WriteResponse(stream, status, reason, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text), close);
    }

    private static void WriteResponse(Stream stream, int status, string reason, string contentType, byte[] body, bool close)
    {
      var head = new StringBuilder();
      head.Append($"HTTP/1.1 {status} {reason}\r\n");
      head.Append($"Date: {DateTime.UtcNow:R}\r\n");
      if (contentType != null)
      {
        head.Append($"Content-Type: {contentType}\r\n");
      }
      head.Append($"Content-Length: {body.Length}\r\n");
      if (close)
      {
        head.Append("Connection: close\r\n");
      }
      head.Append("\r\n");
      var bytes = Encoding.ASCII.GetBytes(head.ToString());
      stream.Write(bytes, 0, bytes.Length);
      stream.Write(body, 0, body.Length);
      stream.Flush();
    }

    /// <summary>Reads the request line and header lines up to the empty line; null when the peer closed first.</summary>
    private static List<string> ReadHead(Stream stream)
    {
      var lines = new List<string>();
      while (true)
      {
        var line = ReadLine(stream);
        if (line == null)
        {
          return null;
        }
        if (line.Length == 0)
        {
          if (lines.Count == 0)
          {
            continue;
          }
          return lines;
        }
        lines.Add(line);
      }
    }

    private static string ReadLine(Stream stream)
    {
      var bytes = new List<byte>();
      while (true)
      {
        var b = stream.ReadByte();
        if (b < 0)
        {
          return null;
        }
        if (b == '\n')
        {
          if (bytes.Count > 0 && bytes[bytes.Count - 1] == '\r')
          {
            bytes.RemoveAt(bytes.Count - 1);
          }
          return Encoding.ASCII.GetString(bytes.ToArray());
        }
        bytes.Add((byte)b);
      }
    }

    private static Dictionary<string, string> ParseHeaders(List<string> head)
    {
      var headers = new Dictionary<string, string>();
      foreach (var line in head.Skip(1))
      {
        var colon = line.IndexOf(':');
        if (colon > 0)
        {
          headers[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
        }
      }
      return headers;
    }

    /// <summary>The request body, by Content-Length or chunked transfer coding; empty when there is none.</summary>
    private static byte[] ReadBody(Stream stream, Dictionary<string, string> headers)
    {
      var body = new MemoryStream();
      if (headers.TryGetValue("transfer-encoding", out var coding) && coding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
      {
        while (true)
        {
          var sizeLine = ReadLine(stream) ?? throw new IOException("connection closed inside a chunked body");
          var size = Convert.ToInt32(sizeLine.Split(';')[0].Trim(), 16);
          if (size == 0)
          {
            // Trailer lines up to the empty line.
            string trailer;
            do
            {
              trailer = ReadLine(stream);
            }
            while (!string.IsNullOrEmpty(trailer));
            return body.ToArray();
          }
          CopyExactly(stream, body, size);
          ReadLine(stream);
        }
      }
      if (headers.TryGetValue("content-length", out var length))
      {
        CopyExactly(stream, body, int.Parse(length));
      }
      return body.ToArray();
    }

    private static void CopyExactly(Stream from, Stream to, int count)
    {
      var buffer = new byte[8192];
      while (count > 0)
      {
        var read = from.Read(buffer, 0, Math.Min(buffer.Length, count));
        if (read <= 0)
        {
          throw new IOException("connection closed inside a request body");
        }
        to.Write(buffer, 0, read);
        count -= read;
      }
    }
  }
}
