/*
 * Wraps HttpAccess calls as extension methods. Request builds a request and stamps a user agent on
 * it, while Response and Stream pass their error callbacks through unchanged. The Dump methods
 * exist only in DEBUG builds and discard any exception, and NetworkUnavailableException carries a
 * fixed message.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace BookFramework.Net;

/// <summary>
/// Only the parameterless constructor is declared, so the message is always the fixed text.
/// </summary>
[Serializable]
public class NetworkUnavailableException : Exception
{
    public NetworkUnavailableException() : base("Network connection is now unavailable.") { }
}

public static class HttpExtension
{
    public static HttpWebRequest Request(this Uri uri, Func<Exception, string> onErrorLogText)
    {
        var req = HttpAccess.CreateHttpWebRequest(uri, 180000, onErrorLogText);
        // A null request is handed back as is, so callers must check for null before use.
        if (req != null)
        {
            // The agent is the product name, product version and OS version, separated by spaces.
            req.UserAgent = $"{Application.ProductName} {Application.ProductVersion} {Environment.OSVersion}";
        }

        return req;
    }

    public static HttpWebRequest Request(this Uri uri, int start, long length, int timeOut,
        Func<Exception, string> onErrorLogText)
    {
        // This sets the same user agent as the other overload; start, length and timeOut go
        // straight to HttpAccess.
        var req = HttpAccess.CreateHttpWebRequest(uri, start, length, timeOut, onErrorLogText);
        if (req != null)
        {
            req.UserAgent = $"{Application.ProductName} {Application.ProductVersion} {Environment.OSVersion}";
        }

        return req;
    }

    public static HttpWebResponse Response(this HttpWebRequest request,
        Func<WebException, string> onErrorLogText, Action<WebException> onError)
    {
        return HttpAccess.GetResponse(request, onErrorLogText, onError);
    }
    public static Stream Stream(this HttpWebResponse response, Func<Exception, string> onErrorLogText)
    {
        return HttpAccess.GetResponseStream(response, onErrorLogText);
    }

    [Conditional("DEBUG")]
    public static void Dump(this HttpWebResponse response)
    {
        try
        {
            DumpHeaders(response.Headers);
        }
        catch (Exception)
        {
        }
    }

    [Conditional("DEBUG")]
    public static void DumpHeader(this WebHeaderCollection header)
    {
        try
        {
            DumpHeaders(header);
        }
        catch (Exception)
        {
        }
    }

    private static void DumpHeaders(NameValueCollection headers)
    {
        var names = headers.Keys.Cast<string>();

        foreach (var name in names)
        {
        }
    }
}
