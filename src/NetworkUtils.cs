/*
 * Reads local network settings and scans an address range with pings. GetLocalIpAddress picks one
 * IPv4 address on an active adapter that has a gateway, and GetSubnetMask and GetLocalRange build
 * on that choice. GetDefaultGateway scans adapters on its own, so its result can come from a
 * different adapter. PingSweep pings each address in a range concurrently, capped by thread-pool
 * availability, and reports every result through IProgress.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Torlafen.Common.Logging;
using Torlafen.Print.Primitives;

namespace Torlafen.Installer.Application.ViewModel
{
    public static class NetworkUtils
    {
        public static IPAddress GetDefaultGateway()
        {
            // Returns the first gateway of the first up, non-loopback adapter that has one, in
            // enumeration order and of either address family. Returns null when no adapter has a
            // gateway.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties()?.GatewayAddresses)
                .Select(g => g?.Address)
                .Where(a => a != null)
                .FirstOrDefault();
        }


        public static IPAddress GetSubnetMask()
        {
            // Null when no qualifying local address is found.
            return GetLocalIpAddress()?.IPv4Mask;
        }


        internal static IpRange GetLocalRange()
        {
            // Needs a local address: when none is found, the null result is dereferenced and the
            // call throws.
            UnicastIPAddressInformation localIpInfo = GetLocalIpAddress();
            return IpRange.FromSubnet(localIpInfo.Address, localIpInfo.IPv4Mask);
        }


        internal static async Task PingSweep(IProgress<PingSweepProgressArgs> progress, IpRange range, CancellationToken token, ITrace trace)
        {
            ThreadPool.GetAvailableThreads(out int workers, out int completionPortThreads);
            // The concurrency cap is half the smaller free thread count; for example, 8 free
            // workers and 1000 completion-port threads give a cap of 4.
            int maxConcurrent = Math.Min(workers, completionPortThreads) / 2;
            int currentRunning = 0;
            trace.Info($"Starting ping sweep. [Max Concurrent: {maxConcurrent}] [WorkerAvailable: {workers}] [CompletionPort: {completionPortThreads}]");
            try
            {
                var tasks = new System.Collections.Generic.List<Task>();
                // Cancellation only stops new pings from being scheduled; pings already started
                // run to completion and are awaited below.
                while (range.HasNext() && !token.IsCancellationRequested)
                {
                    IPAddress address = range.GetNext();
                    // The counter is raised before the wait. With a cap of 4, the fifth address
                    // waits, polling every 100 ms, until a running ping brings the counter back to
                    // 4.
                    Interlocked.Increment(ref currentRunning);

                    while (maxConcurrent < currentRunning)
                    {
                        await Task.Delay(100);
                    }

                    tasks.Add(Task.Run(async () =>
                    {
                        using Ping ping = new Ping();
                        bool success;
                        try
                        {
                            PingReply pingResult = await ping.SendPingAsync(address, 1000);
                            trace.Verbose($"Ping result. [IP: {address}] [Status: {pingResult.Status}]");
                            success = pingResult.Status == IPStatus.Success;
                        }
                        catch (Exception ex)
                        {
                            trace.Verbose($"Unexpected exception in ping. [Message: {ex.Message}] [Type: {ex.GetType()}] [IP: {address}]");
                            success = false;
                        }
                        finally
                        {
                            // Decrementing in finally frees a slot even when the ping throws.
                            // Progress is reported after the slot is freed.
                            Interlocked.Decrement(ref currentRunning);
                        }
                        progress.Report(new PingSweepProgressArgs(address, success));
                    }));
                }
                await Task.WhenAll(tasks);
                trace.Info("Finished ping sweep.");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers see a completed task.
                trace.Warning(ExceptionMessage.Handled(ex, "Unexpected exception while sweeping network range."));
            }
        }


        private static UnicastIPAddressInformation GetLocalIpAddress()
        {
            UnicastIPAddressInformation local = null;
            foreach (NetworkInterface card in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (card.OperationalStatus != OperationalStatus.Up)
                {
                    continue; // Only pick up NICs currently able to connect
                }

                IPInterfaceProperties ipProps = card.GetIPProperties();

                if (ipProps.GatewayAddresses.Count == 0)
                {
                    continue; // Only pick up NICs with a gateway
                }

                foreach (UnicastIPAddressInformation unicast in ipProps.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address))
                    {
                        continue; // Don't pick up things like link locals
                    }

                    if (!unicast.IsDnsEligible)
                    {
                        // Prefer DNS-eligible if available
                        local ??= unicast;
                    }
                    else if (unicast.PrefixOrigin != PrefixOrigin.Dhcp)
                    {
                        // Only a DNS-eligible, non-DHCP address replaces a non-eligible choice,
                        // and the first such address wins. For addresses A (not eligible), then B
                        // and C (eligible, manual), local becomes A, then B, and C is skipped. A
                        // DHCP DNS-eligible address anywhere is returned at once.
                        if (local is not { IsDnsEligible: true })
                        {
                            // Prefer DNS-eligible if available.
                            local = unicast;
                        }
                    }
                    else
                    {
                        // DHCP + DNS-eligible. Easy win.
                        return unicast;
                    }
                }
            }
            // Null when no up adapter with a gateway has a non-loopback IPv4 address.
            return local;
        }
    }
}
