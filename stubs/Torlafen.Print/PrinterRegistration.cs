// Stand-in for the printer SDK's model registration: the model's code name and its driver, whose
// store versions are the staged folders of the driver store and whose installed version is the
// spooler's printer driver of that name.
namespace Torlafen.Print
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Torlafen.Print.Modules;
    using Torlafen.Stubs;

    internal class PrinterRegistration : IRegistration<ITorlafenPrinter>
    {
        public PrinterRegistration(string codeName, string driverName, string infName)
        {
            CodeName = codeName;
            DriverInfo = new DriverInfo(driverName, infName);
        }

        public string CodeName { get; }

        public IDriverInfo DriverInfo { get; }
    }

    internal class DriverInfo : IDriverInfo
    {
        public DriverInfo(string driverName, string infName)
        {
            DriverName = driverName;
            InfName = infName;
        }

        public string DriverName { get; }

        public string InfName { get; }

        /// <summary>The folder a package of this INF and version is staged in.</summary>
        public string StoreFolder(Version version) => Path.Combine(StubsHome.DriverStore, InfName, version.ToString());

        public IEnumerable<DriverStoreInstance> GetDriverStoreVersions()
        {
            string folder = Path.Combine(StubsHome.DriverStore, InfName);
            return Directory.Exists(folder)
                ? Directory.GetDirectories(folder).Select(d => new DriverStoreInstance(Version.Parse(Path.GetFileName(d)), d)).ToList()
                : new List<DriverStoreInstance>();
        }

        public Version GetDriverVersion()
        {
            string version = (string)WmiRepository.Find("Win32_PrinterDriver", DriverName)?["DriverVersion"];
            return version == null ? null : Version.Parse(version);
        }

        public override string ToString() => DriverName;
    }
}
