using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Torlafen.Common.Logging;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// Simple static class to wrap web url opening.
    /// </summary>
    public static class WebLauncher
    {
        /// <summary>
        /// Opens <paramref name="Url"/> in a default browser if possible.
        /// </summary>
        public static void OpenUrl(Uri Url, ITrace Trace)
        {
            Trace.Info("Browsing to web location. [Url: " + Url.AbsoluteUri + "]");
            // The shell opens the address in its default handler. A null result from Process.Start
            // is only logged as a warning, unlike SoftwareLauncher, which throws.
            if (Process.Start(Url.AbsoluteUri) == null)
            {
                Trace.Warning("Could not launch web location. [Url: " + Url.AbsoluteUri + "]");
            }
            else
            {
                Trace.Info("Web location launched successfully. [Url: " + Url.AbsoluteUri + "]");
            }
        }
    }
}
