/*
 * Backs the manual serial number dialog. The user either types into SerialNumber_Editing or asks
 * for a serial read from the first online printer, and RefreshSerialNumberState reports that read
 * to the view. The caller takes SerialNumber_Editing once the dialog closes with true.
 */
namespace Torlafen.Installer.Application.ViewModel
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;

    using Torlafen.Common.Logging;
    using Torlafen.Common.UI.WPF;
    using Torlafen.Common.UI.WPF.Command;
    using Torlafen.Common.UI.WPF.Command.Generic;
    using Torlafen.Print;

    /// <summary>View model for entering a printer serial number during registration.</summary>
    public class SerialNumberEntryViewModel : ViewModelBase
    {
        private ActionState _refreshSerialNumberState;

        private string _tempSerialNumber;

        /// <summary>Initializes a new instance of the <see cref="SerialNumberEntryViewModel"/> class.</summary>
        public SerialNumberEntryViewModel(IPrinterInstallationInfo info, ITrace trace)
        {
            this.Info = info;
            this.Trace = trace;

            // Each refresh is a single attempt through SerialNumberHelper.GetSerialNumberAsync.
            // There is no can-execute check, so clicking again starts another read.
            this.RefreshFromPrinterCommand = new AsyncCommand<object, bool>(async _ => await this.RefreshSerialNumber());
        }

        private IPrinterInstallationInfo Info { get; }

        private ITrace Trace { get; }

        /// <summary>Gets the command to request a refresh of the serial number from the printer.</summary>
        public ICommand RefreshFromPrinterCommand { get; }

        /// <summary>Gets or sets the state of the request refresh serial action.</summary>
        public ActionState RefreshSerialNumberState
        {
            get => this._refreshSerialNumberState;
            set
            {
                this._refreshSerialNumberState = value;
                this.OnPropertyChanged(nameof(this.RefreshSerialNumberState));
            }
        }

        /// <summary>Gets or sets the serial number displayed by this view.</summary>
        public string SerialNumber_Editing
        {
            get => this._tempSerialNumber;
            set
            {
                this._tempSerialNumber = value;
                this.OnPropertyChanged(nameof(this.SerialNumber_Editing));
            }
        }

        /// <summary>
        /// Attempts to refresh the serial number from the printer collection by pulling from the
        /// first online printer.
        /// </summary>
        private async Task<bool> RefreshSerialNumber()
        {
            // The state moves from InProgress to Failed or Finished. Failed covers no usable
            // printer as well as an invalid or unreadable serial, because the helper returns null
            // for all of them.
            this.RefreshSerialNumberState = ActionState.InProgress;

            // CancellationToken.None means this view cannot cancel the read.
            var serial = await SerialNumberHelper.GetSerialNumberAsync(this.Info.Printers, this.Trace, System.Threading.CancellationToken.None);
            if (string.IsNullOrEmpty(serial))
            {
                this.RefreshSerialNumberState = ActionState.Failed;
                return false;
            }
            else
            {
                this.Trace.Info($"Found a serial number. [SerialNumber: {serial}]");
                // Only a serial that passed IsValidSerial reaches this line, and it replaces
                // whatever the user had typed.
                this.SerialNumber_Editing = serial;
                this.RefreshSerialNumberState = ActionState.Finished;
                return true;
            }
        }
    }
}
