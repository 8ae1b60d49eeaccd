using System;
using System.IO;
using System.Net;

namespace BookFramework.Net;

/// <summary>
/// Creates requests and reads responses; a failure is logged with the caller's text and gives null instead of throwing.
/// </summary>
public static class HttpAccess
{
    public static HttpWebRequest CreateHttpWebRequest(Uri uri, int timeout, Func<Exception, string> onErrorLogText)
    {
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.Timeout = timeout;
            return req;
        }
        catch (Exception ex)
        {
            Logger.WriteLine(onErrorLogText(ex));
            return null;
        }
    }

    /// <summary>
    /// A request for the length bytes from start.
    /// </summary>
    public static HttpWebRequest CreateHttpWebRequest(Uri uri, int start, long length, int timeOut, Func<Exception, string> onErrorLogText)
    {
        var req = CreateHttpWebRequest(uri, timeOut, onErrorLogText);
        req?.AddRange(start, start + length - 1);
        return req;
    }

    public static HttpWebResponse GetResponse(HttpWebRequest request, Func<WebException, string> onErrorLogText, Action<WebException> onError)
    {
        try
        {
            return (HttpWebResponse)request.GetResponse();
        }
        catch (WebException ex)
        {
            Logger.WriteLine(onErrorLogText(ex));
            onError?.Invoke(ex);
            return null;
        }
    }

    public static Stream GetResponseStream(HttpWebResponse response, Func<Exception, string> onErrorLogText)
    {
        try
        {
            return response.GetResponseStream();
        }
        catch (Exception ex)
        {
            Logger.WriteLine(onErrorLogText(ex));
            return null;
        }
    }

    /// <summary>
    /// Notifies the server by requesting the URL; the answer is not read and a failed request is only logged.
    /// </summary>
    public static void AccessUrl(string url)
    {
        Func<Exception, string> log = ex => "HttpAccess.AccessUrl failed: " + url + " " + ex.Message;
        new Uri(url).Request(log)?.Response(log, null)?.Close();
    }
}
