/*
 * Shows message boxes for debugging; every method is marked Conditional("DEBUG"), so calls to it,
 * argument evaluation included, vanish from builds that don't define DEBUG.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace BookFramework.Diagnostics;

public static class Debug
{
    [Conditional("DEBUG")]
    public static void Message(string text)
    {
        MessageBox.Show(text);
    }

    [Conditional("DEBUG")]
    public static void MessageIf(bool condition, string text)
    {
        // The check happens inside the method, so in DEBUG builds the text argument is built even
        // when no box appears.
        if (condition)
        {
            MessageBox.Show(text);
        }
    }

    [Conditional("DEBUG")]
    public static void Message(string text, string caption)
    {
        MessageBox.Show(text, caption);
    }

    [Conditional("DEBUG")]
    public static void MessageIf(bool condition, string text, string caption)
    {
        if (condition)
        {
            MessageBox.Show(text, caption);
        }
    }
}
