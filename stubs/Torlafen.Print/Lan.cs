// Stand-in for the printers themselves: the simulated LAN of lan.json in the stubs home, read on
// every call (this host's address and mask, and each printer's identity, connections, state and
// network configuration). Writes from the printer SDK stand-in go back to the file.
namespace Torlafen.Print
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;
    using Torlafen.Stubs;

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    internal class Lan
    {
        private const string FileName = "lan.json";

        private static readonly object Sync = new object();

        public string Address { get; set; }

        public string Mask { get; set; }

        public List<LanPrinter> Printers { get; set; } = new List<LanPrinter>();

        public static Lan Read()
        {
            lock (Sync)
            {
                return StubsHome.Read<Lan>(FileName);
            }
        }

        /// <summary>The printer of that serial number (serial numbers are unique on the LAN), or null.</summary>
        public LanPrinter Find(string serial) => Printers.FirstOrDefault(p => p.Serial == serial);

        /// <summary>Changes the entry of one printer and writes the file back.</summary>
        public static void Change(string serial, Action<LanPrinter> change)
        {
            lock (Sync)
            {
                Lan lan = StubsHome.Read<Lan>(FileName);
                change(lan.Find(serial) ?? throw new PrinterException($"No printer with serial number {serial} on the LAN."));
                StubsHome.Write(FileName, lan);
            }
        }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    internal class LanPrinter
    {
        /// <summary>The PrinterModel name, matched against a registration's code name.</summary>
        public string Model { get; set; }

        public string Serial { get; set; }

        public string Mac { get; set; }

        public string HostName { get; set; }

        public string Description { get; set; }

        public bool Usb { get; set; }

        public bool Network { get; set; }

        public bool Online { get; set; }

        public bool Busy { get; set; }

        public string IpAddress { get; set; }

        public string SubnetMask { get; set; }

        public string Gateway { get; set; }

        public bool Dhcp { get; set; }
    }
}
