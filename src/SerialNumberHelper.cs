/*
 * Reads a printer serial number for registration. GetFirstPrinter refreshes the collection and
 * picks the first printer that is not offline and can be queried. GetSerialNumberAsync asks that
 * printer once, while PollForSerialNumberAsync repeats the attempt every second until it gets an
 * answer or its token is cancelled. Both readers accept a serial only if IsValidSerial passes, and
 * both treat PrinterException as no result instead of letting it escape.
 */
namespace Torlafen.Installer.Application.ViewModel
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Torlafen.Common.Logging;
    using Torlafen.Print;

    /// <summary>
    /// Provides serial number retrieval methods in use by the registration process of the Torlafen
    /// printer installer.
    /// </summary>
    public static class SerialNumberHelper
    {
        /// <summary>
        /// Refreshes printers from the provided printer collection and returns the first printer
        /// from the list which does not have the offline bit set (0x040). If no printer is
        /// returned, returns null. Does not throw any exceptions.
        /// </summary>
        /// <param name="collection">Collection to refresh printers from.</param>
        /// <param name="trace">For logging.</param>
        /// <returns>Null or found printer.</returns>
        public static async Task<ITorlafenPrinter> GetFirstPrinter(IPrinterCollection collection, ITrace trace)
        {
            trace.Info("Getting online printers for serial number");
            // A printer qualifies when its state is not osOffline and it either can send commands
            // or is connected through TcpPrinterAPI. The order returned by RefreshAllPrintersAsync
            // decides which printer wins when several qualify.
            var onlineUsbNetworkUsbTcpPrinters = (await collection.RefreshAllPrintersAsync()).Where(
                p => p.CurrentState != SystemStatus.osOffline &&
                    // only work with USB printers due to maintenance board serial number getter not working with interfaces other than TcpIp.
                    (p.CanSendCommands || p.Connection is TcpPrinterAPI)).ToList();

            if (!onlineUsbNetworkUsbTcpPrinters.Any())
            {
                trace.Info("No printers found to get serial number from.");
                return null;
            }
            else
            {
                // Only the first match is used; other qualifying printers are never asked for a
                // serial.
                return onlineUsbNetworkUsbTcpPrinters.First();
            }
        }

        /// <summary>
        /// Gets the serial number the first system agent online. Does not attempt to restore offline
        /// printers. If no serial number is retrived or any exceptions are thrown when requesting
        /// the serial number form a printer, returns null.
        /// </summary>
        /// <param name="collection">The collection to search for printers with.</param>
        /// <param name="trace">For logging.</param>
        /// <param name="token">Can the process at any time.</param>
        /// <returns>null or printer serial number as a string.</returns>
        public static async Task<string> GetSerialNumberAsync(IPrinterCollection collection, ITrace trace, CancellationToken token)
        {
            trace.Verbose("Attempting to get serial number for first printer.");
            var firstPrinter = await SerialNumberHelper.GetFirstPrinter(collection, trace);
            // No qualifying printer gives null, the same result as an invalid or unreadable
            // serial, so callers cannot tell these cases apart.
            if (firstPrinter is null)
            {
                trace.Warning("Did not find any printers to refresh serial number.");
                return null;
            }

            trace.Info($"Found printer to refresh serial number. [Printer: {firstPrinter}]");

            try
            {
                trace.Verbose($"Refreshing serial number from printer. [Printer: {firstPrinter}]");
                // Only PrinterException is caught below; any other exception from this call
                // reaches the caller.
                var serialNumber = await firstPrinter.DeviceInfo.GetDeviceSerialNumber(true);
                if (IsValidSerial(serialNumber))
                {
                    trace.Info($"Received valid serial number. [Printer: {firstPrinter}] [SerialNumber: {serialNumber}]");
                    return serialNumber;
                }
                else
                {
                    trace.Info($"Received invalid serial number. [Printer: {firstPrinter}] [SerialNumber: {serialNumber}]");
                    return null;
                }
            }
            catch (PrinterException)
            {
                // Logs the printer's state, error list and error bytes to help diagnose the failed
                // read, then reports no serial.
                trace.Error("Could not get device serial number." +
                    $" [Printer: {firstPrinter}]" +
                    $" [Status: {firstPrinter.CurrentState}]" +
                    $" [ErrorList: { TorlafenRegisterViewModel.CommaSeparatedEnumeration(firstPrinter.ErrorList)}]" +
                    $" [ErrorBytes: { TorlafenRegisterViewModel.CommaSeparatedEnumeration(firstPrinter.DeviceInfo.ErrorBytes)}]");

                return null;
            }
        }

        /// <summary>
        /// Returns true if the provided string is a valid 10 digit serial number. This will only
        /// verify if the string is valid, not if it actually represents a valid printer device serial.
        /// </summary>
        /// <param name="value">The value to verify.</param>
        /// <returns>True if serial number is valid, false otherwise.</returns>
        public static bool IsValidSerial(string value)
        {
            // Requires exactly ten characters, all digits. Example: "0123456789" passes, while
            // "12345" and "01234-6789" fail, and null fails without throwing. char.IsDigit accepts
            // any Unicode decimal digit, not only ASCII 0 to 9.
            return value != null && value.Length == 10 && value.All(char.IsDigit);
        }

        /// <summary>
        /// Polls for a printer serial number until one is found, an invalid one is received or
        /// token is cancelled.
        /// </summary>
        /// <param name="collection">Collection to pull printers from.</param>
        /// <param name="trace">For logging.</param>
        /// <param name="token">Stops the method from executing.</param>
        /// <exception cref="TaskCanceledException"></exception>
        /// <returns>The serial number when found, null when an invalid serial number was received.</returns>
        public static async Task<string> PollForSerialNumberAsync(IPrinterCollection collection, ITrace trace, CancellationToken token)
        {
            trace.Info("Polling for Serial number");
            // just poll forever until the token tells you to stop and wait at least a second
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The wait comes before each attempt, so even the first query happens one
                    // second in. A cancelled token makes Delay throw TaskCanceledException, which
                    // the catch rethrows unchanged.
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(1), token);
                }
                catch (TaskCanceledException)
                {
                    throw;
                }

                // Finding no qualifying printer just leads to another round after the next delay.
                var nextPrinter = await SerialNumberHelper.GetFirstPrinter(collection, trace);

                if (nextPrinter != null)
                {
                    trace.Info($"Found printer to get serial number from. [Printer: {nextPrinter}]");

                    try
                    {
                        // The token is passed neither to the refresh nor to this query, so
                        // cancellation takes effect only at the next delay or loop check.
                        var serialNumber = await nextPrinter.DeviceInfo.GetDeviceSerialNumber(true);
                        if (SerialNumberHelper.IsValidSerial(serialNumber))
                        {
                            trace.Info($"Valid serial number found. [Printer: {nextPrinter}] [SerialNumber: {serialNumber}]");
                            return serialNumber;
                        }
                        else
                        {
                            trace.Info($"Invalid serial number found. [Printer: {nextPrinter}] [SerialNumber: {serialNumber}]");
                            // An invalid answer stops polling instead of retrying, and null tells
                            // the caller that a printer did answer.
                            return null;
                        }
                    }
                    catch (Torlafen.Print.PrinterException)
                    {
                        trace.Info($"Exception encountered getting serial number. [Printer: {nextPrinter}]");
                        // A failed query is retried in the next round, after another one-second
                        // delay.
                        continue;
                    }
                }
            }

            // serial number not found, cancelled
            throw new TaskCanceledException();
        }
    }
}
