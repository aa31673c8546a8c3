namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>Represents a page of the network device installation.</summary>
    public enum InstallNetworkDevicesPages
    {
        /// <summary>Enumerating network devices.</summary>
        EnumDevices,

        /// <summary>Setting a static IP via USB.</summary>
        StaticViaUsb,

        /// <summary>Installing the device.</summary>
        InstallDevice,
    }
}
