// Plays the WPF application's part for one walk through the wizard: builds the flow as the
// application does and executes each page's own forward command, printing what the page shows.
namespace Walkthrough
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Torlafen.Common.Logging;
    using Torlafen.Installer;
    using Torlafen.Installer.Application.ViewModel;
    using Torlafen.Installer.Manifest;
    using Torlafen.WEB;

    /// <summary>
    /// Runs the wizard without a window: the loop reads the flow's current page, prints what it
    /// shows and executes the command that takes it forward.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first two arguments name the model and vendor by enum member name, defaulting to
            // LX610 and Torlafen; Enum.Parse here is case-sensitive and throws ArgumentException
            // on a name it doesn't know.
            var model = (PrinterModel)Enum.Parse(typeof(PrinterModel), args.ElementAtOrDefault(0) ?? "LX610");
            var vendor = (Vendor)Enum.Parse(typeof(Vendor), args.ElementAtOrDefault(1) ?? "Torlafen");
            // Must be set: with a null home, Path.Combine on the next line throws
            // ArgumentNullException.
            string home = Environment.GetEnvironmentVariable("TORLAFEN_STUBS_HOME");
            // The first folder lies beside the executable, the second under the stubs home.
            var fileStore = new FileStore(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "store"), Path.Combine(home, "cache"));
            var trace = new TraceSourceTrace(new TraceSource("Walkthrough"));
            var shutdown = new ShutdownService();

            // The flow is offered just the one chosen model, and the same trace goes to both the
            // view-model factory and the flow.
            var flow = new ApplicationFlowViewModel(new ViewModelFactory(trace), true, new ManifestFileParser(), shutdown, new[] { model },
                                                    VersionPriority.Release, vendor, new NullWindowService(), trace, fileStore);

            // Besides the failed-install exit below, the walk ends only once Shutdown has been
            // called on the service handed to the flow; a page the switch doesn't know is moved on
            // with NextPageCommand.
            while (!shutdown.Done)
            {
                object page = flow.CurrentPage;
                Console.Write($"[{flow.CurrentPageEnum}] ");
                switch (page)
                {
                    case SelectPrinterViewModel select:
                        Console.WriteLine($"selected {select.SelectedPrinter}");
                        select.ConfirmSelectionCommand.Execute(null);
                        break;
                    case SetupPrinterViewModel setup:
                        Console.WriteLine($"downloads at {setup.DownloadsPageLocation}");
                        // Setup can be finished before the manifest download is, so this waits
                        // until the manifest has either loaded or failed before finishing it.
                        WaitUntil(() => flow.Manifest != null || flow.ManifestError != FileOperationError.NoError);
                        setup.SetupFinishedCommand.Execute(null);
                        break;
                    case ChooseComponentsViewModel choose:
                        // Prints all three groups, each entry with its release and installed
                        // versions and whether it is ticked.
                        foreach (var c in choose.RequiredComponents.Concat(choose.OptionalComponents).Concat(choose.UpToDateComponents))
                        {
                            Console.Write($"{c.ComponentNameEnum} {c.ReleaseVersion} (installed {c.InstalledVersion?.ToString() ?? "none"}, install {c.ShouldInstall}); ");
                        }

                        Console.WriteLine();
                        choose.ConfirmInstallationCommand.Execute(null);
                        break;
                    case InstallComponentsViewModel install:
                        // The install page moves on by itself once every step succeeded.
                        WaitUntil(() => flow.CurrentPage != install || install.RetryCommand.CanExecute(null));
                        Console.WriteLine(string.Join("; ", install.AllInstallers.Select(i => $"{i.GetType().Name} {i.InstallerState}")));
                        // Still on the install page means a step failed; the walk stops with exit
                        // code 1 instead of retrying.
                        if (flow.CurrentPage == install)
                        {
                            return 1;
                        }

                        break;
                    case InstallUsbDevicesViewModel usb:
                        // Finish becomes executable only when the USB install is done, so its
                        // state is polled before the result is printed.
                        WaitUntil(() => usb.FinishUsbInstallCommand.CanExecute(null));
                        Console.WriteLine($"{usb.InstallStatus}: {string.Join(", ", usb.InstalledPrinters.Select(p => $"{p.QueueName} online {p.IsOnline}"))}");
                        usb.FinishUsbInstallCommand.Execute(null);
                        break;
                    case TorlafenBackupRegisterViewModel register:
                        // Goes on once a valid serial number is present, or regardless after the
                        // 30 s limit.
                        WaitUntil(() => register.HasValidSerialNumber);
                        Console.WriteLine($"serial number {register.SerialNumber}");
                        flow.NextPageCommand.Execute(null);
                        break;
                    case FinishViewModel finish:
                        // Lists the titles of the ticked entries whose value is a
                        // SoftwareLauncher; any other value prints as an empty name.
                        Console.WriteLine($"launching {string.Join(", ", finish.InstalledSoftware.Where(s => s.Should).Select(s => (s.Value as SoftwareLauncher)?.Title))}");
                        finish.LaunchAndCloseCommand.Execute(null);
                        break;
                    default:
                        Console.WriteLine(page?.GetType().Name);
                        flow.NextPageCommand.Execute(null);
                        break;
                }
            }

            // Gives the launched programs a moment to print before the console closes.
            Thread.Sleep(500);
            return 0;
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Checks before each 50 ms sleep, so a condition already true costs no wait; after 600
            // tries (about 30 s) it returns without error, and the caller goes on as if the
            // condition held.
            for (int i = 0; i < 600 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Only records the request, so the loop sees it and Main returns its own exit code.
        /// </summary>
        private class ShutdownService : IShutdownApplication
        {
            public bool Done { get; private set; }

            public void Shutdown() => Done = true;
        }
    }
}
