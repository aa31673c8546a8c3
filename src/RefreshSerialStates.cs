namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>Represents the registration serial number needed for registration.</summary>
    public enum RefreshSerialStates
    {
        /// <summary>No printer found online to get serial number from.</summary>
        NoOnlinePrinters,

        /// <summary>Printer is busy.</summary>
        BusyPrinter,

        /// <summary>Got back an invalid serial number from the printer.</summary>
        GotInvalidSerial,

        /// <summary>Got a valid serial number.</summary>
        GotValidSerial,

        /// <summary>Exception encountered.</summary>
        ExceptionEncountered,
    }
}
