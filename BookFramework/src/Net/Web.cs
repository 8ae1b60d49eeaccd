/*
 * Opens a URL with Process.Start. Only a Win32Exception is caught; it is logged with the URL,
 * message and stack trace and reported in a WPF error box, while other exceptions propagate.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace BookFramework.Net;

public static class Web
{
    public static void Open(string url, string errorMessage, string caption)
    {
        try
        {
            Process.Start(url);
        }
        catch (Win32Exception ex)
        {
            Logger.WriteLine("オープン失敗 URL:" + url);
            Logger.WriteLine(ex.Message);
            Logger.WriteLine(ex.StackTrace);
            // errorMessage is a format string whose {0} receives the URL.
            _ = MessageBox.Show(string.Format(errorMessage, url),
                caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
