using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Infinite {
  /// <summary>
  /// The lobby's HTTP API: every action is a POST of a JSON object to {Base}api/&lt;action&gt;, answered
  /// with a JSON object. The session that hello returns is sent with every later call.
  /// </summary>
  public class Api {
    public readonly Uri Base;
    public string ID = "", Token = "";

    /// <summary>
    /// Plain http is allowed only for a loopback lobby, and only when localHttp is set.
    /// </summary>
    public Api(string url, bool localHttp) {
      Base = new Uri(url);
      if (Base.Scheme != Uri.UriSchemeHttps && !(localHttp && Base.Scheme == Uri.UriSchemeHttp && Base.IsLoopback))
        throw new InvalidOperationException("The lobby address must use https.");
    }

    /// <summary>
    /// Sends the action with this Api's session, once hello has given it one.
    /// </summary>
    public Dictionary<string, object> Call(string action, Dictionary<string, object> data) { return Request(action, data, this); }

    /// <summary>
    /// Sends the action with the given session's credentials; a null session (register, login)
    /// sends none.
    /// </summary>
    public Dictionary<string, object> Request(string action, Dictionary<string, object> data, Api session) {
      var request = (HttpWebRequest)WebRequest.Create(new Uri(Base, "api/" + Uri.EscapeDataString(action)));
      request.Method = "POST"; request.Proxy = null; request.Timeout = 20000; request.ReadWriteTimeout = 20000; request.AllowAutoRedirect = false;
      request.ContentType = "application/json; charset=utf-8"; request.Accept = "application/json";
      if (session != null && session.ID != "") { request.Headers["X-Infinite-Id"] = session.ID; request.Headers["Authorization"] = "Bearer " + session.Token; }
      byte[] body = Encoding.UTF8.GetBytes(Wire.Json(data ?? new Dictionary<string, object>()));
      request.ContentLength = body.Length;
      using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
      HttpWebResponse response;
      try { response = (HttpWebResponse)request.GetResponse(); }
      catch (WebException e) when (e.Response is HttpWebResponse) { response = (HttpWebResponse)e.Response; }
      using (response) {
        string text;
        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd();
        Dictionary<string, object> reply = null;
        try { reply = text.Trim() == "" ? new Dictionary<string, object>() : Wire.Parse(text); }
        catch (ArgumentException) { } catch (InvalidOperationException) { }
        int code = (int)response.StatusCode;
        if (code < 200 || code > 299) {
          string message = Wire.S(reply, "error");
          throw new ApiException(code, message != "" ? message : "The lobby answered " + code + " " + response.StatusDescription + ".", reply ?? new Dictionary<string, object>());
        }
        if (reply == null) throw new InvalidDataException("The lobby sent an unreadable reply.");
        // hello starts a session; its id and token authenticate every later call and the UDP
        // registration.
        var started = reply.ContainsKey("session") ? reply["session"] as Dictionary<string, object> : null;
        if (started != null) { ID = Wire.S(started, "id"); Token = Wire.S(started, "token"); }
        return reply;
      }
    }

    /// <summary>
    /// True when a lobby answers GET url within a short wait and names itself as the lobby
    /// service.
    /// </summary>
    public static bool LocalHostAvailable(string url) {
      try {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = "GET"; request.Proxy = null; request.Timeout = 1500; request.ReadWriteTimeout = 1500; request.AllowAutoRedirect = false;
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
          return response.StatusCode == HttpStatusCode.OK && Wire.S(Wire.Parse(reader.ReadToEnd()), "service") == "infinite-lobby";
      } catch (WebException) { return false; } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; }
    }
  }

  /// <summary>
  /// A lobby reply with a non-2xx status: the status, the server's error text as the message,
  /// and the reply object as Data.
  /// </summary>
  public class ApiException : Exception {
    public readonly int StatusCode;
    public new readonly Dictionary<string, object> Data;
    public ApiException(int statusCode, string message, Dictionary<string, object> data) : base(message) {
      StatusCode = statusCode; Data = data;
    }
  }
}
