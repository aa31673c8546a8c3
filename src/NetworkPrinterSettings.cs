/*
 * Static helpers for network printer setup: a retry loop, a ping probe built on it, a description
 * update that is checked by reading it back, and a check that a new address is not already
 * answered by another device. The ping probe is private and is used only by the address check.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Torlafen.Common.Logging;
using Torlafen.Print;
using Torlafen.Print.Modules;

namespace Torlafen.Installer.Application.ViewModel
{
    public static class NetworkPrinterSettings
    {
        private static async Task<bool> TryPingAddress(IPAddress ip)
        {
            // Sends up to three pings with a 2000 ms timeout each. The first Success returns true,
            // and an exception counts as a failed attempt.
            return await RunWithRetries(
                async () =>
                {
                    try
                    {
                        using Ping pinger = new Ping();
                        return (await pinger.SendPingAsync(ip, 2000)).Status == IPStatus.Success;
                    }
                    catch
                    {
                        return false;
                    }
                },
                3);
        }
        public static async Task<bool> RunWithRetries(Func<Task<bool>> func, int retries)
        {
            // Calls func until it returns true or the count runs out. A count of 3 means at most
            // three calls; 0 or less means func is never called and false is returned.
            while (retries-- > 0)
            {
                if (await func())
                {
                    return true;
                }
            }
            return false;
        }

        public static async Task<bool> SetDescriptionAsync(ITorlafenPrinter printer, string newText, string oldText, ITrace trace)
        {
            try
            {
                // Equal texts skip the printer round trip entirely. The comparison is ordinal, and
                // two nulls count as equal.
                if (newText == oldText)
                {
                    return true;
                }

                trace.Info($"Setting description text on printer. [Old: {oldText}] [New: {newText}]");
                if (!await printer.DeviceInfo.SetDescriptionAsync(new PrinterDescription(newText), false))
                {
                    trace.Warning($"Failed to set description on printer. [ToSet: {newText}]");
                    return false;
                }

                // After a five-second wait the description is read back and must match exactly; a
                // successful set call alone does not count as success.
                await Task.Delay(TimeSpan.FromSeconds(5));

                PrinterDescription desc = await printer.DeviceInfo.GetDescriptionAsync(false);
                if (!string.Equals(desc.Text, newText))
                {
                    trace.Warning($"Description did not match. [ToSet: {newText}] [CurrentSet: {desc}]");
                    return false;
                }

                trace.Info($"Successfully set description on printer. [Description: {desc.Text}]");
                return true;
            }
            catch (Exception ex)
            {
                // Every exception is logged as a warning and turned into a false result.
                trace.Warning(ExceptionMessage.Handled(ex, "Unexpected exception when setting description of printer."));
                return false;
            }
        }


        public static async Task<bool> CheckIsDestinationIpAvailableAsync(IPAddress destinationIp, IPAddress currentIp, ITrace trace)
        {
            if (!destinationIp.Equals(currentIp))
            {
                trace.Info($"Destination IP to set is different from current IP. Verifying address is free for setting. [OldIP: {currentIp}] [NewIP: {destinationIp}]");
                if (await TryPingAddress(destinationIp))
                {
                    trace.Warning($"There is already a device at this IP address. Destination IP should not be set. [OldIP: {currentIp}] [NewIP: {destinationIp}]");
                    return false;
                }
                else
                {
                    trace.Info($"IP address did not respond. Destination IP safe to use. [OldIP: {currentIp}] [NewIP: {destinationIp}]");
                    return true;
                }
            }
            else
            {
                trace.Verbose($"Destination IP and current IP are the same. [OldIP: {currentIp}] [NewIP: {destinationIp}]");
                return true;
            }
        }
    }
}
