/*
 * Puts text on the clipboard, retrying up to 20 times 100 ms apart while it is busy; empty text is
 * skipped and a final failure is ignored.
 */
using System.Runtime.InteropServices;

namespace LargeFileViewer.Utils;

public static class ClipboardHelper
{
    private const int RetryTimes = 20;
    private const int RetryDelay = 100;

    public static void SetText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;

        try
        {
            Clipboard.SetDataObject(text, true, RetryTimes, RetryDelay);
        }
        catch (ExternalException)
        {
        }
    }
}
