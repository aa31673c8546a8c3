// Stand-in for the Windows spooler behind WMI: one repository of WMI-style objects, each class
// (Win32_TCPIPPrinterPort, Win32_Printer, Win32_PrinterDriver) a list of objects kept in
// spooler.json in the stubs home.
namespace Torlafen.Stubs
{
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json.Linq;

    internal static class WmiRepository
    {
        private const string FileName = "spooler.json";

        public static IList<JObject> Get(string className)
            => (StubsHome.Read<JObject>(FileName)[className] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();

        public static JObject Find(string className, string name)
            => Get(className).FirstOrDefault(o => (string)o["Name"] == name);

        /// <summary>Stores the object, replacing the one of the same name.</summary>
        public static void Put(string className, JObject value)
        {
            JObject all = StubsHome.Read<JObject>(FileName);
            if (!(all[className] is JArray objects))
            {
                all[className] = objects = new JArray();
            }

            objects.OfType<JObject>().FirstOrDefault(o => (string)o["Name"] == (string)value["Name"])?.Remove();
            objects.Add(value);
            StubsHome.Write(FileName, all);
        }
    }
}
