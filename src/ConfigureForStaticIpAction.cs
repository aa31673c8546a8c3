/*
 * Switches a network printer to a fixed IP and confirms the result. It reads the current
 * configuration, checks that the target address is free, and writes a static configuration derived
 * from the old one. It then polls the collection at the new address until a printer appears and
 * checks that it is the same device with the expected settings. Each stage is reported through the
 * optional progress, and every outcome, including cancellation and unexpected exceptions, returns
 * a result object instead of throwing. ResultPrinter is set only when a printer was found at the
 * new address.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Torlafen.Common.Logging;
using Torlafen.Print;
using Torlafen.Print.Modules;

namespace Torlafen.Installer.Application.ViewModel
{
    public class ConfigureForStaticIpAction
    {
        public bool Success { get; }
        public IHaveNetworkConnection SourcePrinter { get; }
        public IHaveNetworkConnection ResultPrinter { get; }

        /// <summary>
        /// Private, so instances come only from Configure.
        /// </summary>
        private ConfigureForStaticIpAction(bool success, IHaveNetworkConnection source, IHaveNetworkConnection result)
        {
            Success = success;
            SourcePrinter = source;
            ResultPrinter = result;
        }

        public static async Task<ConfigureForStaticIpAction> Configure(IHaveNetworkConnection printer
                                                                       , PrinterCollection collection
                                                                       , IPAddress staticIp
                                                                       , IPAddress subnetMask
                                                                       , IPAddress gatewayIp
                                                                       , ITrace trace
                                                                       , IProgress<SetStaticIpStates> progress
                                                                       , CancellationToken cancel
                                                                      )
        {
            try
            {
                // The existing configuration supplies the old address for the availability check
                // and serves as the base for the static configuration.
                var oldConfig = await printer.NetworkSettings.GetNetworkConfiguration(reset: false).ConfigureAwait(true);
                trace.Info($"Setting printer to static IP mode. [Printer: {printer}] [NetworkConfig: {oldConfig}]");

                //Check that the destination ip is free
                progress?.Report(SetStaticIpStates.CheckingDestinationIp);
                // A taken address ends the attempt before anything is written to the printer.
                var destinationAvailable = await NetworkPrinterSettings.CheckIsDestinationIpAvailableAsync(staticIp, oldConfig.IpAddress, trace).ConfigureAwait(true);
                if (!destinationAvailable)
                {
                    progress?.Report(SetStaticIpStates.IpNotAvailable);
                    return new ConfigureForStaticIpAction(false, printer, null);
                }

                //Set the static ip
                progress?.Report(SetStaticIpStates.SettingStaticIp);
                var staticConfig = oldConfig.GetStaticConfig(staticIp, subnetMask, gatewayIp);
                var setResult = await printer.NetworkSettings.SetNetworkConfiguration(staticConfig, reset: false).ConfigureAwait(true);

                // A failed write ends the attempt with FailedToSetConfig and no result printer.
                if (!setResult)
                {
                    trace.Info("Failed to set network config to static IP");

                    progress?.Report(SetStaticIpStates.FailedToSetConfig);
                    return new ConfigureForStaticIpAction(false, printer, null);
                }

                //Attempt to find the printer at the static ip
                progress?.Report(SetStaticIpStates.DiscoveringPrinterAtNewIp);
                trace.Info($"Network configuration was set. Verifying new IP. [OldIP: {oldConfig.IpAddress}] [NewIP: {staticIp}]");
                // A fixed 5 s wait comes before discovery; cancellation during it throws
                // TaskCanceledException, which the catch below reports as Cancelled.
                await Task.Delay(5000, cancel);
                IHaveNetworkConnection newPrinter = null;
                // Polls every 500 ms with no attempt limit, so only a found printer or
                // cancellation ends the loop.
                while (newPrinter == null)
                {
                    await Task.Delay(500, cancel);
                    if (cancel.IsCancellationRequested)
                    {
                        return new ConfigureForStaticIpAction(false, printer, null);
                    }
                    var found = await collection.RefreshTcpPrinter(staticIp).ConfigureAwait(true);

                    // A miss, or a device that does not offer a network connection, leaves
                    // newPrinter null and the loop continues.
                    newPrinter = found as IHaveNetworkConnection;
                }

                //Ensure the found printer is the same we set up
                trace.Info($"Printer was found at static IP. Verifying device is the same. [NewIP: {staticIp}] [OldIP: {oldConfig.IpAddress}]"); 
                // Both printers are cast to ITorlafenPrinter; any other type throws here and is
                // reported as UnexpectedException.
                var same = await ((ITorlafenPrinter)printer).PhysicalPrinterEquals((ITorlafenPrinter)newPrinter).ConfigureAwait(true);
                if (!same) //Wrong device was configured
                {
                    trace.Warning($"Printer found at new IP was not the same as the old printer. [NewIP: {staticIp}] [OldIP: {oldConfig.IpAddress}]");
                    progress?.Report(SetStaticIpStates.WrongPrinter);
                    return new ConfigureForStaticIpAction(false, printer, newPrinter); //This is bad and breaks our network connection to the device. Prompt user to unplug and restart after the fact.
                }

                // The configuration read back from the device must equal the one written; a
                // mismatch reports FailedToSetConfig but still returns the found printer.
                var newConfig = await newPrinter.NetworkSettings.GetNetworkConfiguration(reset: false).ConfigureAwait(true);
                if (!newConfig.Equals(staticConfig))
                {
                    trace.Info($"Failed to set network config to Static IP. [NewConfig: {newConfig}] [StaticConfig: {staticConfig}] [OldConfig: {oldConfig}]");
                    progress?.Report(SetStaticIpStates.FailedToSetConfig);
                    return new ConfigureForStaticIpAction(false, printer, newPrinter);
                }

                trace.Info("Successfully set network config to static IP");
                progress?.Report(SetStaticIpStates.Success);
                return new ConfigureForStaticIpAction(true, printer, newPrinter);
            }
            catch (TaskCanceledException)
            {
                trace.Info("Set to Static IP was cancelled.");
                progress?.Report(SetStaticIpStates.Cancelled);
                return new ConfigureForStaticIpAction(false, printer, null);
            }
            catch (System.Exception ex)
            {
                trace.Warning(ExceptionMessage.Handled(ex, "Unexpected exception when setting network config of to static ip"));
                progress?.Report(SetStaticIpStates.UnexpectedException);
                return new ConfigureForStaticIpAction(false, printer, null);
            }
        }
    }
}
