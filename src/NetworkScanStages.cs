    namespace Torlafen.Installer.Application.ViewModel
    {
        /// <summary>
        /// Represents different states during the network printer discovery.
        /// </summary>
        public enum NetworkScanStages
        {
            /// <summary>Socket-sweep Ip addresses for TCP print server ports.</summary>
            IpSweep,

            /// <summary>Refreshing newly found printers.</summary>
            RefreshPrinters,
        }
    }
