namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>Represents requests the installer can make of the UI layer.</summary>
    public enum InstallerRequestOptions
    {
        /// <summary>Start the install sequence.</summary>
        StartInstall,

        /// <summary>Switch to manual entry for finding printers.</summary>
        SwitchToStatic,
    }
}
