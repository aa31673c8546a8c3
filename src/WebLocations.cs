namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>Enumerate location program so we can map locations in the installer.</summary>
    public enum WebLocations
    {
        /// <summary>Bartender download link.</summary>
        BartenderInstaller,
    }
}
