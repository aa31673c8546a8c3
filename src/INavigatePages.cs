namespace Torlafen.Installer.Application.ViewModel
{
    using System.Windows.Input;

    /// <summary>
    /// Represents a service to navigate and manage pages from within loosely-coupled view models.
    /// </summary>
    public interface INavigatePages
    {
        /// <summary>
        /// Gets the command to move forward in the installation sequence or restart the sequence.
        /// </summary>
        ICommand NextPageCommand { get; }

        /// <summary>
        /// Gets the command to move backwards in the installation sequence, unable to restart the sequence.
        /// </summary>
        ICommand PreviousPageCommand { get; }

        /// <summary>
        /// Gets the page that will navigate to when 'next page' is invoked. If there are no more
        /// pages, this will be null.
        /// </summary>
        Torlafen.Installer.Application.ViewModel.InstallerPage? PeekNextPage { get; }

        /// <summary>
        /// Gets the page that will navigate to when 'previous page' is invoked. If there are no
        /// more pages, this will be null.
        /// </summary>
        Torlafen.Installer.Application.ViewModel.InstallerPage? PeekPreviousPage { get; }

        /// <summary>Change the installer state to the next installation page and dispose of the current page.</summary>
        /// <param name="resetViewModel">
        /// True to reset the installation state when navigating away from the current page.
        /// </param>
        void NextPage(bool resetViewModel);

        /// <summary>Move to previous page.</summary>
        /// <param name="resetViewModel">Reset the current page before moving to the next.</param>
        void PreviousPage(bool resetViewModel);
    }
}
