using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AlbeNor.App.Services;
using AlbeNor.Windows.Shell;

namespace AlbeNor.App;

public sealed class WpfClipboardService : IClipboardService
{
    /// <summary>
    /// A clipboard holding both a file list and text yields the union; text paths already present
    /// from the drop list are skipped, ignoring case. The clipboard is read on the UI thread, which
    /// WPF's clipboard needs, whichever thread calls.
    /// </summary>
    public IncomingItems Read() => System.Windows.Application.Current.Dispatcher.Invoke(ReadOnUiThread);

    private static IncomingItems ReadOnUiThread()
    {
        try
        {
            var paths = new List<string>();
            var skipped = new List<string>();

            if (System.Windows.Clipboard.ContainsFileDropList())
                paths.AddRange(System.Windows.Clipboard.GetFileDropList().Cast<string>());

            if (System.Windows.Clipboard.ContainsText())
            {
                var (files, unsupported) = IncomingParser.ClassifyText(System.Windows.Clipboard.GetText());
                paths.AddRange(files.Where(f => !paths.Contains(f, StringComparer.OrdinalIgnoreCase)));
                skipped.AddRange(unsupported);
            }

            return new IncomingItems(paths, skipped);
        }
        catch (ExternalException) { return IncomingItems.None; }
    }

    public void SetText(string text)
    {
        // A failed copy is silently dropped for the same reason.
        try { System.Windows.Clipboard.SetText(text); } catch (ExternalException) { }
    }
}
