namespace Torlafen.Installer.Application.ViewModel
{
    using System.IO;

    using Torlafen.Installer.Manifest;
    using Torlafen.WEB;

    /// <summary>Service to parse a FilePackage for a single installer manifest.</summary>
    public interface IParseManifestFile
    {
        /// <summary>Parses manifest file if one was found in the FilePackage.</summary>
        /// <param name="file">File package to search.</param>
        /// <returns>New InstallerManifest if found, null otherwise.</returns>
        InstallerManifest ParseManifest(FilePackage file);
    }
}
