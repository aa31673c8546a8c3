using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;
using Torlafen.Common.UI.WPF.Command.Generic;
using Torlafen.Common.UI.WPF.MVVM;
using Torlafen.Print;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Torlafen.Installer.Application.ViewModel
{
	/// <summary>
	/// This page allows the user to enter the IP range to search for network devices. By default the range is
	/// built from the subnet of the machine's IP address.
	/// </summary>
	public class InstallNetworkDevicesViewModel : ViewModelBase
	{
		/// <summary>
		/// Builds the default range from the local address's subnet and starts the first scan at
		/// once, so the page opens already searching.
		/// </summary>
		public InstallNetworkDevicesViewModel(IRegistration<ITorlafenPrinter> registration, INavigatePages navigator, ITrace trace)
		{
			Navigator = navigator;
			Trace = trace;
			NetworkExplorer = new NetworkExplorer(Trace);
			var myIp = NetworkExplorer.GetLocalIpAddress();
			IpRangeString = IpRange.FromSubnet(myIp.Address, myIp.IPv4Mask).ToString();

			Printers = PrinterCollection.Builder.FromRegistrations(new[] { registration })
				.EnableNetworkDiscovery(NetworkExplorer)
				.WithRefreshType(RefreshTypes.Lazy | RefreshTypes.Hybrid)
				.WithTracing(Trace.TraceSource)
				.Build();

			DiscoveredDevices = new ObservableCollection<DiscoveredNetworkDeviceViewModel>();
			NextPage = navigator.PeekNextPage;
			NetworkDeviceInstaller = new NetworkDeviceInstallerViewModel(registration.DriverInfo, navigator, Trace);
			NetworkDeviceInstaller.ReturnToDevices += Installer_ReturnToDevices;
			StaticViaUsb = new StaticViaUsbDevicesViewModel(Printers, Navigator, Trace);
			// Stops the USB flow before the device list is shown again. Continue is re-evaluated
			// because a printer may have been installed in the meantime.
			StaticViaUsb.ReturnToDevices += (s, a) =>
			{
				ContinueCommand.RaiseCanExecuteChanged();
				StaticViaUsb.Stop();
				OnPage = InstallNetworkDevicesPages.EnumDevices;
			};

			TryScanNetworkDevices();

			RescanCommand = new RelayCommand(obj => TryScanNetworkDevices(), obj => !IsScanning);
			CancelScanCommand = new RelayCommand(obj => CancelScan(), obj => IsScanning);

			InstallDeviceCommand = new RelayCommand<DiscoveredNetworkDeviceViewModel>(RequestDeviceInstall);

			InstallStaticViaUsbCommand = new RelayCommand(
				obj =>
				{
					StaticViaUsb.Start();
					OnPage = InstallNetworkDevicesPages.StaticViaUsb;
				}
			);

			// returns back to connection type selection
			SelectDifferentTypeCommand = new RelayCommand(obj => Navigator.PreviousPage(false));

			// Continue needs a finished scan and at least one discovered device marked installed.
			// Anything that changes either of these must call RaiseCanExecuteChanged.
			ContinueCommand = new RelayCommand(
				obj => navigator.NextPage(false),
				obj => !IsScanning &&
				DiscoveredDevices.Any(d => d.IsInstalled)
			);
		}

		public StaticViaUsbDevicesViewModel StaticViaUsb { get; }

		private INavigatePages Navigator { get; }

		private NetworkExplorer NetworkExplorer { get; }

		private IPrinterCollection Printers { get; }

		private Task<bool> ScanDevicesTask { get; set; }

		private ITrace Trace { get; }
		#region Commands

		public ICommand CancelScanCommand { get; }

		public ICommand ContinueCommand { get; }

		public ICommand InstallDeviceCommand { get; }

		public ICommand InstallStaticViaUsbCommand { get; }

		public ICommand RescanCommand { get; }

		public ICommand SelectDifferentTypeCommand { get; }

		#endregion Commands

		#region Installer

		public NetworkDeviceInstallerViewModel NetworkDeviceInstaller { get; }

		/// <summary>
		/// Installing can change a device's IsInstalled, so Continue is re-evaluated before the
		/// list is shown again.
		/// </summary>
		private void Installer_ReturnToDevices(object sender, EventArgs e)
		{
			ContinueCommand.RaiseCanExecuteChanged();
			OnPage = InstallNetworkDevicesPages.EnumDevices;
		}

		#endregion Installer

		#region Properties

		// collection of discovered devices.
		public ObservableCollection<DiscoveredNetworkDeviceViewModel> DiscoveredDevices { get; }

		public bool FoundPrinters
		{
			get => _foundPrinters;
			set
			{
				_foundPrinters = value;
				OnPropertyChanged(nameof(FoundPrinters));
			}
		}

		public string IpRangeString
		{
			get => _ipRangeString;
			set
			{
				_ipRangeString = value;
				OnPropertyChanged(nameof(IpRangeString));
			}
		}

		// set when a ping sweep is in progress
		public bool IsScanning => ScanCancelTokenSource != null;

		public InstallerPage? NextPage { get; }

		public InstallNetworkDevicesPages OnPage
		{
			get => _onPage;
			set
			{
				_onPage = value;
				OnPropertyChanged(nameof(OnPage));
			}
		}

		public int ScanningOnlineIps
		{
			get => _scanningOnlineIps;
			set
			{
				_scanningOnlineIps = value;
				OnPropertyChanged(nameof(ScanningOnlineIps));
			}
		}

		public int ScanningPrintersFound
		{
			get => _scanningPrintersFound;
			set
			{
				_scanningPrintersFound = value;
				OnPropertyChanged(nameof(ScanningPrintersFound));
				// FoundPrinters always follows this count, so it only needs setting here.
				FoundPrinters = _scanningPrintersFound > 0;
			}
		}

		public int ScanningReturnedIps
		{
			get => _scanningReturnedIps;
			set
			{
				_scanningReturnedIps = value;
				OnPropertyChanged(nameof(ScanningReturnedIps));
			}
		}

		// communicates what we're doing to the user
		public NetworkScanStages ScanningStage
		{
			get => _scanningStage;
			set
			{
				_scanningStage = value;
				OnPropertyChanged(nameof(ScanningStage));
			}
		}

		// total number of addresses in the range to sweep
		public long ScanningTotalIps
		{
			get => _scanningIpCount;
			set
			{
				_scanningIpCount = value;
				OnPropertyChanged(nameof(ScanningTotalIps));
			}
		}

		// used to cancel a long-running ping sweep
		private CancellationTokenSource ScanCancelTokenSource { get; set; }

		private IInteractionService Interaction { get; } = new Win32InteractionService();
		#endregion Properties

		/// <summary>
		/// Marks the device scan to end
		/// </summary>
		private void CancelScan()
		{
			// This only signals the token. The scanning state is cleared by the finally block of
			// ScanNetworkDevices once the scan unwinds.
			if (ScanCancelTokenSource != null)
				ScanCancelTokenSource.Cancel();
		}

		/// <summary>
		/// Proceed to install the selected device
		/// </summary>
		/// <param name="device"></param>
		private void RequestDeviceInstall(DiscoveredNetworkDeviceViewModel device)
		{
			NetworkDeviceInstaller.SelectDevice(device);
			OnPage = InstallNetworkDevicesPages.InstallDevice;
		}

		/// <summary>
		/// Runs off the UI thread through Task.Run. Returns true only on a full run. Any exception,
		/// including a malformed range string, is logged and ends the scan, and the finally block
		/// still clears the scanning state.
		/// </summary>
		private async Task<bool> ScanNetworkDevices()
		{
			Trace.Info($"Starting scan for network devices. [RangeString: {IpRangeString}]");
			try
			{
				//Non-null cancel token source indicates IsScanning
				// reset and count everything to 0 at the start of the scan
				ScanningPrintersFound = 0;
				ScanningOnlineIps = 0;
				ScanningReturnedIps = 0;
				ScanningStage = NetworkScanStages.IpSweep;
				// IsScanning is derived from this source being non-null, so it must be assigned
				// before IsScanning is raised and the commands are re-evaluated.
				ScanCancelTokenSource = new CancellationTokenSource();
				OnPropertyChanged(nameof(IsScanning));

				RescanCommand.RaiseCanExecuteChanged();
				CancelScanCommand.RaiseCanExecuteChanged();
				ContinueCommand.RaiseCanExecuteChanged();

				// start up an async task for the printer refresh
				var refreshTask = Printers.RefreshTcpIpPrintersAsync();

				// set up callbacks for when the ping sweep reports progress. The reports run on pool
				// threads at once, so the counts are raised under one lock and none is lost.
				var countLock = new object();
				var returnProgress = new Progress<PingSweepProgressArgs>(
					args =>
					{
						lock (countLock)
						{
							if (args.IsOnline)
								ScanningOnlineIps++; // if we got an online ip, count it
							ScanningReturnedIps++; // always count total ips
						}
					}
				);

				// parse the range string into a range
				IpRange range = IpRange.Parse(IpRangeString);
				// Long because a full range can hold 256^4 addresses, more than an int can count.
				// If the range string has fewer than four dot-separated parts, Parse throws and
				// the scan ends.
				ScanningTotalIps = range.RangeCount();

				// sweep the range, reporting progress as each address returns
				await NetworkUtils.PingSweep(returnProgress, range, ScanCancelTokenSource.Token, Trace);

				// Only this refresh, started after the sweep, is awaited before the list is built.
				Trace.Info("Refreshing printers for second time in network scan.");
				// kick off the printer refresh now that we finished pinging.
				refreshTask = Printers.RefreshTcpIpPrintersAsync();

				//delay a small amount for appearance sake.
				await Task.Delay(500);

				ScanningStage = NetworkScanStages.RefreshPrinters;

				await refreshTask;

				Trace.Info("Printer refresh complete");

                // convert all the printers to discovered devices and put them in the observable collection
                // to display them on the page

                DiscoveredNetworkDeviceViewModel[] discovered = await Task.WhenAll(
                    Printers.GetCollection()
                    .Where(p => p.Connection is TcpPrinterAPI && p.Connection.IsOnline)
					.Select(async p =>
					{
						// A failing printer yields null instead of faulting Task.WhenAll, so the
						// other printers are still listed. The nulls are skipped when the list is
						// filled.
						try
						{
							var discoveredPrinter = await DiscoveredNetworkDeviceViewModel.BuildFromPrinterAsync(p, Printers, Trace);
							Trace.Info($"Adding discovered device. [Printer: {p}]");
							lock (countLock)
								ScanningPrintersFound++;
							return discoveredPrinter;
						}
						catch (Exception exception)
						{
							Trace.Warning(ExceptionMessage.Handled(exception, "Printer could not be added to discovered device collection"));
							return null;
						}
					})
				);

				// add all the printers found to the observable collection on the UI thread.
				Interaction.Dispatch(() =>
				{
					// Replaces the previous scan's results. This must happen on the UI thread
					// because the page is bound to the collection.
					DiscoveredDevices.Clear();
					foreach (var discoveredPrinter in discovered)
					{
						if (discoveredPrinter != null)
							DiscoveredDevices.Add(discoveredPrinter);
					}
				});
				await Task.Delay(500);
				return true;
			}
			catch (Exception exception)
			{
				Trace.Warning(ExceptionMessage.Handled(exception, "Network scan failed"));
				return false;
			}
			finally
			{
				// Runs whether the sweep finishes, is cancelled or throws, so IsScanning always
				// returns to false and Rescan is enabled again.
				ScanCancelTokenSource = null;
				OnPropertyChanged(nameof(IsScanning));
				RescanCommand.RaiseCanExecuteChanged();
				CancelScanCommand.RaiseCanExecuteChanged();
				ContinueCommand.RaiseCanExecuteChanged();
			}
		}

		//Wrapper to run the scan when we're not scanning and don't have an outstanding scan task.
		private void TryScanNetworkDevices()
		{
			// Allows only one scan at a time. A faulted or cancelled task counts as completed, so
			// a rescan is still possible after a failure.
			if (ScanDevicesTask == null || ScanDevicesTask.IsCompleted)
			{
				ScanDevicesTask = Task.Run(async () => await ScanNetworkDevices());
			}
		}
		private bool _foundPrinters;
		private string _ipRangeString;
		private InstallNetworkDevicesPages _onPage;
		private long _scanningIpCount;
		private int _scanningOnlineIps, _scanningPrintersFound, _scanningReturnedIps;
		private NetworkScanStages _scanningStage;
	}
}
