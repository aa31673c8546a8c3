namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>Static IP install page enum.</summary>
    public enum StaticInstallerPages
    {
        /// <summary>Current status.</summary>
        CurrentDynamic,

        /// <summary>Setting static IP.</summary>
        SettingStatic,

        /// <summary>Failed to set static IP.</summary>
        StaticSetFailed,

        /// <summary>Ready to install.</summary>
        ReadyToInstall,

        /// <summary>Edit config.</summary>
        EditConfiguration,
    }

    /// <summary>Dynamic IP install page enum.</summary>
    public enum DynamicIpPages
    {
        /// <summary>Current status.</summary>
        CurrentStatic,

        /// <summary>Setting dynamic IP.</summary>
        SettingDynamic,

        /// <summary>Getting next IP.</summary>
        DiscoveringNewIp,

        /// <summary>Failed to set dynamic IP.</summary>
        SetDynamicFailed,

        /// <summary>Ready to install.</summary>
        ReadyToInstall,
    }

    /// <summary>Host Name IP install page enum.</summary>
    public enum HostNamePages
    {
        /// <summary>Current status.</summary>
        CurrentStatic,

        /// <summary>Discovering the printer.</summary>
        Discovering,

        /// <summary>Ready.</summary>
        Ready,

        /// <summary>Setting dynamic IP.</summary>
        SettingDynamic,

        /// <summary>Failed to set dynamic IP.</summary>
        FailedToSetDynamic,
    }

    /// <summary>Page for choosing connection mode.</summary>
    public enum NetworkInstallModes
    {
        /// <summary>Set dynamic IP.</summary>
        DynamicIP,

        /// <summary>Set dynamic host name.</summary>
        HostName,

        /// <summary>Set static IP.</summary>
        StaticIP,
    }
}
