    namespace Torlafen.Installer.Application.ViewModel
    {
        /// <summary>
        /// Represents the different phases of setting the printer back to its original ip.
        /// </summary>
        public enum SetDynamicIpStates
        {
            /// <summary>Trying to set dhcp config.</summary>
            SettingDynamicConfig,

            /// <summary>Failed to set the correct ip.</summary>
            FailedToSet,

            /// <summary> After reboot, could not find printer.</summary>
            NewIpNotFound,

            /// <summary>Getting new IP address after being set (slow).</summary>
            DiscoveringNewIp,

            /// <summary>Success!</summary>
            Success,

            /// <summary>Something bad happened.</summary>
            UnexpectedException,
        }
    }
