using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// Page model for the partner label-software step. Its commands ignore their parameter.
    /// </summary>
    public class BarTenderInstallViewModel : ViewModelBase
    {
        public BarTenderInstallViewModel(PrinterModel model, INavigatePages pageNavigator, ITrace trace)
        {
            this.Model = model;
            this.PageNavigator = pageNavigator;
            this.Trace = trace;

            this.OpenBarTenderDownloadPageCommand = new RelayCommand(_ => OpenBarTenderDownloadPage());
            this.CopyCouponCodeCommand = new RelayCommand(_ => CopyCouponCode());
        }

        public ITrace Trace { get; }

        /// <summary>
        /// Copy the BarTender coupon code to the clipboard
        /// </summary>
        public ICommand CopyCouponCodeCommand { get; }

        /// <summary>
        /// Open the BarTender download page in a new tab of the default browser
        /// </summary>
        public ICommand OpenBarTenderDownloadPageCommand { get; }

        /// <summary>
        /// Reference to object used to navigate the pages
        /// </summary>
        public INavigatePages PageNavigator { get; }

        #region Properties

        /// <summary>
        /// BarTender URL address to load in the default browser when clicking the BarTender product
        /// install button
        /// </summary>
        public string BarTenderDownloadUrl => "portal.seagullscientific.com/downloads/bartender";

        /// <summary>
        /// Gets the model that was selected.
        /// </summary>
        public PrinterModel Model { get; }

        #endregion

        /// <summary>
        /// Copy the BarTender coupon code to the clipboard
        /// </summary>
        public void CopyCouponCode()
        {
            // Clipboard.SetText needs an STA thread such as the WPF UI thread. It throws if
            // another process is holding the clipboard; that is logged and the copy is dropped.
            try
            {
                Clipboard.SetText("BARTENDER_COUPON_CODE_PLACEHOLDER");
            }
            catch (ExternalException e)
            {
                Trace.Warning(e.Handled("Could not copy the coupon code to the clipboard."));
            }
        }

        /// <summary>
        /// Open the BarTender download page in a new tab of the default browser
        /// </summary>
        public void OpenBarTenderDownloadPage()
        {
            // The URL property has no scheme, so https is prefixed here. Adding a scheme to the
            // property would double it.
            WebLauncher.OpenUrl(new Uri("https://" + BarTenderDownloadUrl), Trace);
        }
    }
}
