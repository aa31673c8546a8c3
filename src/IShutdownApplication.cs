namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>Provides an interface for shutting down the application.</summary>
    public interface IShutdownApplication
    {
        /// <summary>Shutdown the application.</summary>
        void Shutdown();
    }
}
