// Shared by the stand-ins: the folder named by TORLAFEN_STUBS_HOME and the JSON files they keep
// in it. It is read on every call, so each test can point it at a fresh folder.
namespace Torlafen.Stubs
{
    using System;
    using System.IO;
    using Newtonsoft.Json;

    internal static class StubsHome
    {
        public static string Folder
            => Environment.GetEnvironmentVariable("TORLAFEN_STUBS_HOME")
               ?? throw new InvalidOperationException("TORLAFEN_STUBS_HOME is not set.");

        /// <summary>Staged driver packages, one folder per INF name and version.</summary>
        public static string DriverStore => Path.Combine(Folder, "DriverStore");

        public static string PathOf(string fileName) => Path.Combine(Folder, fileName);

        public static T Read<T>(string fileName)
            where T : new()
        {
            string path = PathOf(fileName);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T() : new T();
        }

        public static void Write<T>(string fileName, T value)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(PathOf(fileName), JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
