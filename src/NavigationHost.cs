namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// Doubly linked node around one wizard page's view model. Links are set one side at a time, so
    /// setting one node's link never updates the other node's back link.
    /// </summary>
    public class NavigationHost
    {
        public NavigationHost(object pageObject)
        {
            PageObject = pageObject;
        }

        /// <summary>
        /// The Page that is to follow this one/
        /// </summary>
        public NavigationHost NextPage { get; private set; } = null;

        /// <summary>
        /// The ViewModel associated with the page. This is the backing object for the associated view
        /// in XAML
        /// </summary>
        public object PageObject { get; }

        /// <summary>
        /// The Page that was here before this one
        /// </summary>
        public NavigationHost PreviousPage { get; private set; } = null;


        /// <summary>
        /// Linking hosted pages of the application
        /// </summary>
        public void SetNextPage(NavigationHost nextPage)
        {
            // Passing null ends the chain at this page.
            NextPage = nextPage;
        }

        /// <summary>
        /// Linking hosted pages of the application
        /// </summary>
        public void SetPreviousPage(NavigationHost previousPage)
        {
            PreviousPage = previousPage;
        }
    }
}
