using System;
using System.Windows.Input;

using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// Page model for the partner workstation-software step. It only opens the download page.
    /// </summary>
    public class SyranexWorkstationInstallViewModel : ViewModelBase
    {
        public SyranexWorkstationInstallViewModel(INavigatePages pageNavigator, ITrace trace)
        {
            this.PageNavigator = pageNavigator;
            this.Trace = trace;

            this.OpenSyranexWorkstationWebpageCommand = new RelayCommand(_ => OpenWorkstationDownloadPage());
        }

        private ITrace Trace { get; }

        /// <summary>
        /// Reference to object used to navigate the pages
        /// </summary>
        public INavigatePages PageNavigator { get; }

        /// <summary>
        /// Open the Syranex Workstation download page in a new tab of the default browser
        /// </summary>
        public ICommand OpenSyranexWorkstationWebpageCommand { get; }

        #region Properties

        /// <summary>
        /// Syranex Workstation URL address to load in the default browser when clicking the Syranex Workstation
        /// install button
        /// </summary>
        public string SyranexWorkstationInstallUrl => "workstation.bradyid.com";

        #endregion

        /// <summary>
        /// Open the Syranex Workstation download page in a new tab of the default browser
        /// </summary>
        public void OpenWorkstationDownloadPage()
        {
            // The property has no scheme, so https is prefixed. The Uri constructor throws on a
            // malformed result.
            WebLauncher.OpenUrl(new Uri("https://" + SyranexWorkstationInstallUrl), Trace);
        }
    }
}
