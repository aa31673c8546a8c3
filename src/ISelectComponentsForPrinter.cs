namespace Torlafen.Installer.Application.ViewModel
{
    using System;

    using Torlafen.Common.Logging;

    /// <summary>Provides an interface for the select components to install view model.</summary>
    public interface ISelectComponentsForPrinter : IDisposable
    {
        /// <summary>
        /// Gets whether components are selected for installation above and beyond the manditory components.
        /// </summary>
        bool HasChosenComponentsToInstall { get; }
    }
}
