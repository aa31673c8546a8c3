namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>Represents the way a network printer is connected.</summary>
    public enum NetworkConnectionType
    {
        /// <summary>Dynamic IP address.</summary>
        DynamicIp,

        /// <summary>Dynamic host name.</summary>
        DynamicHostName,

        /// <summary>Static IP address.</summary>
        StaticIp,
    }
}
