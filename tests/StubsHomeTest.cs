namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Text;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Torlafen.Common.Logging;
    using Torlafen.WEB;
    using Xunit;

    /// <summary>
    /// Base of the tests that run on the stand-ins: a fresh TORLAFEN_STUBS_HOME for each test, with
    /// writers for the simulated network (lan.json) and the file store's folder.
    /// </summary>
    public abstract class StubsHomeTest : IDisposable
    {
        protected StubsHomeTest()
        {
            Home = Path.Combine(Path.GetTempPath(), "torlafen-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(StoreFolder);
            Environment.SetEnvironmentVariable("TORLAFEN_STUBS_HOME", Home);
        }

        protected string Home { get; }

        protected string StoreFolder => Path.Combine(Home, "store");

        protected string CacheFolder => Path.Combine(Home, "cache");

        protected ITrace Trace { get; } = new TraceSourceTrace(new TraceSource("tests"));

        protected FileStore CreateFileStore() => new FileStore(StoreFolder, CacheFolder);

        /// <summary>Writes lan.json: this host at 127.0.0.1/24 and the given printers.</summary>
        protected void WriteLan(params object[] printers)
            => WriteJson(Path.Combine(Home, "lan.json"), new { address = "127.0.0.1", mask = "255.255.255.0", printers });

        protected void WriteStoreJson(string fileName, object value) => WriteJson(Path.Combine(StoreFolder, fileName), value);

        /// <summary>Writes a zip package into the store: pairs of entry name and text.</summary>
        protected void WritePackage(string fileName, params string[] entriesAndTexts)
        {
            using var zip = ZipFile.Open(Path.Combine(StoreFolder, fileName), ZipArchiveMode.Create);
            for (int i = 0; i + 1 < entriesAndTexts.Length; i += 2)
            {
                using var writer = new StreamWriter(zip.CreateEntry(entriesAndTexts[i]).Open(), new UTF8Encoding(false));
                writer.Write(entriesAndTexts[i + 1]);
            }
        }

        /// <summary>The wizard, the printers and operation progress work in the background: poll, 15 s at most.</summary>
        internal static async Task WaitFor(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(15);
            while (!condition() && DateTime.UtcNow < end)
            {
                await Task.Delay(20);
            }

            Assert.True(condition());
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Home, true);
            }
            catch (IOException)
            {
            }
        }

        private static void WriteJson(string path, object value) => File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
    }
}
