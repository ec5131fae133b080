/*
 * Opens an absolute URL with the system's default handler.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;
using Process = System.Diagnostics.Process;

namespace nCrunch.Client.UI
{
    public static class UrlOpenerHelper
    {
        public static void OpenUrl( [NotNull] string url )
        {
            // new Uri throws UriFormatException for relative or malformed text. UseShellExecute
            // must be true for Process.Start to pass a URL to the shell.
            Process.Start( new ProcessStartInfo( new Uri( url ).AbsoluteUri ) { UseShellExecute = true } );
        }
    }
}
