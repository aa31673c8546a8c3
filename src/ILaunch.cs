namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>Provides an interface for launching something.</summary>
    public interface ILaunch
    {
        /// <summary>Launch.</summary>
        void Launch();
    }
}
