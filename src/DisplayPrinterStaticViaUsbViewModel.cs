/*
 * Wraps a USB-connected printer for display. Description, serial number and queue name are read
 * once, at construction, and the async factory fetches the first two before calling the
 * constructor. After that only Description changes: the printer's DescriptionModified event
 * triggers a refetch, which raises a property change.
 */
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Print;
using Torlafen.Print.Modules;
using System;
using System.Threading.Tasks;

namespace Torlafen.Installer.Application.ViewModel
{
	/// <summary>
	/// View model for printers that can be displayed in the list on the Network: Select Device page
	/// </summary>
	public class DisplayPrinterStaticViaUsbViewModel : ViewModelBase
	{
		public DisplayPrinterStaticViaUsbViewModel(ITorlafenPrinter usbPrinter, PrinterDescription description, string serialNumber, ITrace trace)
		{
			Printer = usbPrinter;
			Trace = trace;
			Description = description.Text;
			RecentSerial = serialNumber;
			UsbQueueName = Printer.PrintQueue.Instance.QueueName;

			Printer.DeviceInfo.DescriptionModified += DeviceInfo_DescriptionModified;
		}

		public ITorlafenPrinter Printer { get; }
		public string Description
		{
			get => _description;
			private set
			{
				_description = value;
				OnPropertyChanged(nameof(Description));
			}
		}
		public string RecentSerial { get; }
		public ITrace Trace { get; }
		public string UsbQueueName { get; }

		/// <summary>
		/// Awaits the description, then the serial, one after the other; any exception from either
		/// goes to the caller.
		/// </summary>
		public static async Task<DisplayPrinterStaticViaUsbViewModel> FromPrinterAsync(ITorlafenPrinter printer, ITrace trace)
		{
			var description = await printer.DeviceInfo.GetDescriptionAsync(true);

			var serial = await printer.DeviceInfo.GetDeviceSerialNumber(true);
			return new DisplayPrinterStaticViaUsbViewModel(printer, description, serial, trace);
		}

		//Helpers
		public bool IsOnline()
		{
			// Reads the connection state on every call rather than caching it.
			return Printer.Connection.IsOnline;
		}

		//Event Handling
		private async void DeviceInfo_DescriptionModified(object sender, EventArgs e)
		{
			Trace.Info($"Description was modified. Updating. [Printer: {Printer}]");
			try
			{
				// If the refetch fails, the warning is logged and the previous Description is
				// kept.
				Description = (await Printer.DeviceInfo.GetDescriptionAsync(true)).Text;
			}
			catch
			{
				Trace.Warning($"Could not get Description update from printer. [Printer: {Printer}]");
			}
		}
		private string _description;
	}
}
