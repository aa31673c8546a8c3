using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// View model for managing decisions and behaviors post-installation.
    /// </summary>
    public class FinishViewModel : ViewModelBase
    {
        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        public FinishViewModel(IPrinterInstallationInfo info,
            IShutdownApplication shutdownService,
            INavigatePages pages,
            ITrace trace)
        {
            Info = info;
            ShutdownService = shutdownService;
            PageNavigator = pages;
            Trace = trace;
            // Only components with an installed version and a default-on title are listed.
            // ShouldLaunch throws for a title it does not know, so each new SoftwareTitle must be
            // added to its switch, or this constructor fails.
            var installed = Info.SoftwareComponents.Where(c => c.GetInstalledVersion() != null && ShouldLaunch(c.Title))
                .Select(c => new SoftwareLauncher(c, Trace))
                .Select(l => new ShouldDecorator<ILaunch>(l))
                .Select(l =>
                {
                    // Handlers are attached once, because ToList materialises the sequence.
                    // Without ToList, every enumeration would create fresh decorators with no
                    // state.
                    l.PropertyChanged += (s, a) =>
                    {
                        // A tick changed on a row re-evaluates WillLaunch and the enabled state of
                        // the launch command.
                        OnPropertyChanged(nameof(WillLaunch));
                        LaunchAndCloseCommand.RaiseCanExecuteChanged();
                    };
                    return l;
                })
                .ToList();
            InstalledSoftware = installed;

            // Launch runs before Close so the processes start before the setup shuts down. An
            // exception from Launch skips Close.
            LaunchAndCloseCommand = new RelayCommand(obj =>
                {
                    this.Launch();
                    this.Close();
                },
                obj => WillLaunch);
            // Going back is only enabled while the navigator has a previous page.
            PreviousPageCommand = new RelayCommand(obj => this.ReviewRegistration(),
                _ => PageNavigator.PeekPreviousPage != null);
            CloseCommand = new RelayCommand(obj => this.Close());
        }

        /// <summary>
        /// Gets the command for closing the view and exiting the setup.
        /// </summary>
        public ICommand CloseCommand { get; }

        /// <summary>
        /// Gets the command that launches the selected software and then closes the setup.
        /// </summary>
        public ICommand LaunchAndCloseCommand { get; }

        /// <summary>
        /// Gets the underlying printer installation info.
        /// </summary>
        public IPrinterInstallationInfo Info { get; }

        /// <summary>
        /// Gets the page navigator.
        /// </summary>
        public INavigatePages PageNavigator { get; }

        /// <summary>
        /// Gets the underlying <see cref="IShutdownApplication"/> service.
        /// </summary>
        public IShutdownApplication ShutdownService { get; }

        public ICommand PreviousPageCommand { get; }

        /// <summary>
        /// Gets the installed software collection as launcher view models.
        /// </summary>
        public IEnumerable<ShouldDecorator<ILaunch>> InstalledSoftware { get; }

        /// <summary>
        /// Gets the printer installed model.
        /// </summary>
        public PrinterModel PrinterModel => Info.Model;

        /// <summary>
        /// Gets a flag indicating whether or not the view will launch an application when it closes.
        /// </summary>
        public bool WillLaunch => InstalledSoftware.Any(s => s.Should);

        /// <summary>
        /// Null when there is no page to go back to.
        /// </summary>
        public InstallerPage? PreviousPage => PageNavigator.PeekPreviousPage;

        /// <summary>
        /// Gets the view model trace.
        /// </summary>
        public ITrace Trace { get; }

        /// <summary>
        /// Performs the shutdown of the application.
        /// </summary>
        public void Close()
        {
            Trace.Info("Closing application from Finish page");
            ShutdownService.Shutdown();
        }

        /// <summary>
        /// Performs the <see cref="ILaunch"/> function on all marked to launch.
        /// </summary>
        public void Launch()
        {
            // Only entries with Should set are started. An exception from one launcher stops the
            // rest from starting.
            foreach (var launcher in InstalledSoftware)
            {
                if (launcher.Should)
                {
                    launcher.Value.Launch();
                }
            }
        }

        public void ReviewRegistration() => PageNavigator.PreviousPage(false);
        
        /// <summary>
        /// Tells the caller whether or not to launch various supported applications on finish.
        /// </summary>
        [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.ArgumentOutOfRangeException..ctor(System.String,System.Object,System.String)")]
        public static bool ShouldLaunch(SoftwareTitle title)
        {
            // Titles that return false are kept out of the Finish list entirely, since the
            // constructor filters on this method. Any title not listed throws
            // ArgumentOutOfRangeException.
            switch (title)
            {
                // We want to check these boxes by default.
                case SoftwareTitle.DriverManager:return true;
                case SoftwareTitle.ColorSensor: return true;
                case SoftwareTitle.Extdefine: return false;
                case SoftwareTitle.Core: return true;
                case SoftwareTitle.TorlafenSoft: return true;
                case SoftwareTitle.ColorManager: return true;
                case SoftwareTitle.InkSystem: return false;
                case SoftwareTitle.InkProfiles: return true;
                case SoftwareTitle.LabelManager: return false;
                case SoftwareTitle.PTCreate: return true;
                case SoftwareTitle.ScpExam: return true;
                case SoftwareTitle.Snap: return true;
                case SoftwareTitle.FirmwareUpdater: return false;
                case SoftwareTitle.FirmwareUpdaterPlus: return false;
                case SoftwareTitle.FirmwareUpdaterUniversal: return false;
                case SoftwareTitle.VendorPrintHub: return true;
                case SoftwareTitle.VendorPrintHubPlus: return true;
                case SoftwareTitle.PrintHub: return true;
                default:throw new ArgumentOutOfRangeException(nameof(title), title, null);
            }
        }
    }
}
