    namespace Torlafen.Installer.Application.ViewModel
    {
        /// <summary>
        /// Represents the possible states that SetStaticIp's message can be in.
        /// </summary>
        public enum SetStaticIpStates
        {
            /// <summary>
            /// Represents that we are setting the printer and waiting for it to come back online
            /// with the correct IP.
            /// </summary>
            SettingStaticIp,

            /// <summary>
            /// Checking whether the selected destination IP is available.
            /// </summary>
            CheckingDestinationIp,

            /// <summary>Ip is not available.</summary>
            IpNotAvailable,

            /// <summary>Failed to set new IP address, or set the computer's IP.</summary>
            FailedToSetConfig,

            /// <summary>Cannot find the printer using the current IP after setting.</summary>
            NotFoundAtNewIp,

            /// <summary>Found a printer at the new IP, but it is the wrond serial.</summary>
            WrongPrinter,

            /// <summary>Success!</summary>
            Success,

            /// <summary>Failed for an unexpected reason, check the exception in event args.</summary>
            UnexpectedException,

            /// <summary>Trying to find the printer at the new IP.</summary>
            DiscoveringPrinterAtNewIp,

            /// <summary>Cancelled.</summary>
            Cancelled,
        }
    }
