/*
 * Installs a network printer queue in three steps: ensure a driver from the driver store is
 * installed, ensure a TCP/IP port exists, then create the queue on that port. InstallPrinter runs
 * the helpers in that order because the queue refers to both the driver and the port by name. A
 * missing driver-store entry stops the sequence with an exception, while a failure to create the
 * driver is only logged. DiscoverHostName is independent of the install: it checks that a DNS name
 * resolves to an expected address.
 */
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Torlafen.Common.Logging;
using Torlafen.Installer;
using Torlafen.Installer.Win32Objects;
using Torlafen.Print.Modules;
using Torlafen.Print.Primitives;

namespace Torlafen.Installer.Application.ViewModel
{
    public class NetworkDeviceInstaller
    {
        public NetworkDeviceInstaller(ITrace trace)
        {
            Trace = trace;
        }


        private ITrace Trace { get; }


        /// <summary>
        /// Resolves the name three times and returns true only if every resolution equals
        /// expectedIp. A null result, a mismatch or any exception returns false at once. The
        /// Retries value in the success log counts down 2, 1, 0 across the three passes.
        /// </summary>
        public async Task<bool> DiscoverHostName(DnsHostname hostName, IPAddress expectedIp)
        {
            int retries = 3;
            while (retries-- > 0)
            {
                try
                {
                    IPAddress address = await hostName.ResolveIpAddress();
                    if (address == null)
                    {
                        return false;
                    }
                    else if (!Equals(address, expectedIp))
                    {
                        Trace.Warning($"Discovered IP from hostname query but it did not match expected. [IP: {address}] [Expected: {expectedIp}]");
                        return false;
                    }

                    Trace.Info($"Discovered matching IP from hostname query. [IP: {address}] [Retries: {retries}]");
                }
                catch (SocketException ex)
                {
                    // A SocketException is the ordinary not-found case, so it is logged only at
                    // verbose level; any other exception is logged as a warning.
                    Trace.Verbose($"Could not find hostname [Name: {hostName}] [Message: {ex.Message}]");
                    return false;
                }
                catch (Exception ex)
                {
                    Trace.Warning(ExceptionMessage.Handled(ex, "Unexpected exception in host name ping."));
                    return false;
                }
            }

            Trace.Info("Host name resolved successfully.");
            return true;
        }


        public void InstallPrinter(IDriverInfo driverInfo, string printerName, string portName, string portAddress)
        {
            // Picks the driver-store entry with the highest Version; for example, entries 3.1 and
            // 3.4 yield 3.4. An empty list gives null, and the install stops before any port or
            // queue is touched.
            DriverStoreInstance driverStoreInstance = driverInfo.GetDriverStoreVersions()
                .OrderByDescending(d => d.Version).FirstOrDefault();
            if (driverStoreInstance == null)
            {
                throw new InvalidOperationException($"The driver has not been installed to the driver store yet! [Name: {driverInfo.DriverName}]");
            }

            Version driverVersion = driverInfo.GetDriverVersion();
            // The driver is created only when none is installed or the installed version is older
            // than the store's newest; an equal or newer installed version is kept.
            if (driverVersion == null || driverVersion < driverStoreInstance.Version)
            {
                try
                {
                    CreatePrinterDriver(driverInfo, driverStoreInstance);
                }
                catch (Exception ex)
                {
                    // The failure is only logged, including the exception CreatePrinterDriver
                    // throws, so port and queue creation still run.
                    Trace.Error($"Failed to create printer driver. [Message: {ex.Message}]");
                }
            }

            CreatePrinterPort(portName, portAddress);
            CreatePrinter(driverInfo, printerName, portName);
        }


        private bool CheckPrinterPort(string portName)
        {
            var query = new ObjectQuery("SELECT * FROM Win32_TCPIPPrinterPort");
            var searcher = new ManagementObjectSearcher(null, query);
            foreach (ManagementObject port in searcher.Get())
            {
                // Matching is an exact, case-sensitive string comparison on the Name property of
                // each Win32_TCPIPPrinterPort instance.
                if (port["Name"].ToString() == portName)
                {
                    return true;
                }
            }
            return false;
        }


        private void CreatePrinter(IDriverInfo driverInfo, string printerName, string portNameOrAddress)
        {
            Trace.Info($"Creating print queue for inputs. [Driver: {driverInfo}] [Name: {printerName}] [Port: {portNameOrAddress}]");
            // Name and DeviceID both take printerName; the queue is flagged as a network printer
            // and is not shared.
            using var printer = new WindowsPrinter(Trace)
            {
                DriverName = driverInfo.DriverName,
                PortName = portNameOrAddress,
                Name = printerName,
                DeviceID = printerName,
                Network = true,
                Shared = false,
            };
            printer.Put();
        }


        private void CreatePrinterDriver(IDriverInfo driverInfo, DriverStoreInstance driverStoreInstance)
        {
            Trace.Info($"Creating Printer driver for inputs. [Driver: {driverInfo}] [DriverStoreInstance: {driverStoreInstance}]");
            string name = driverInfo.DriverName;

            string filePath = driverStoreInstance.DriverDirectory;
            string shortInf = driverInfo.InfName;
            // The INF path is the store directory joined with the driver's INF file name; for
            // example, directory D and InfName p.inf give D\p.inf.
            string infPath = System.IO.Path.Combine(filePath, shortInf);
            using var windowsPrinterDriver = new WindowsPrinterDriver(Trace)
            {
                Name = name,
                FilePath = filePath,
                InfName = infPath,
            };
            if (!windowsPrinterDriver.AddPrinterDriver())
            {
                throw new Exception("Printer driver failed to add");
            }
        }


        private void CreatePrinterPort(string portName, string portAddress)
        {
            // An existing port with the same name is reused as it is; its host address is not
            // compared with portAddress.
            if (CheckPrinterPort(portName))
            {
                return;
            }

            // A new port sends raw print data to TCP port 9100 on portAddress, with SNMP turned
            // off.
            using var port = new WindowsTcpIpPrinterPort(Trace
            )
            {
                Name = portName,
                Protocol = PrintingProtocols.Raw,
                HostAddress = portAddress,
                PortNumber = 9100,
                SnmpEnabled = false,
            };
            port.Put();
        }
    }
}
