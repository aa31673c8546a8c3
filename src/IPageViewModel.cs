namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>Provides an interface for a view model shown as an installer page.</summary>
    public interface IPageViewModel
    {
        /// <summary>Called when the page is navigated to.</summary>
        void OnNavigateTo();

        /// <summary>Called when the page is navigated away from.</summary>
        void OnNavigateAway();
    }
}
