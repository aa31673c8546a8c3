/*
 * Reads an InstallerManifest from the file path obtained by converting the package to string, and
 * disposes the stream once parsing returns.
 */
using System.IO;
using Torlafen.Installer.Manifest;
using Torlafen.WEB;

namespace Torlafen.Installer.Application.ViewModel
{
    public class ManifestFileParser : IParseManifestFile
    {
        public InstallerManifest ParseManifest(FilePackage file)
        {
            using (var stream = File.Open((string)file, FileMode.Open))
            {
                return InstallerManifest.FromStream(stream);
            }
        }
    }
}
