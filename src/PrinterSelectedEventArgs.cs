using System;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// Class that contains results of selecting a printer model by the user
    /// </summary>
    public sealed class PrinterSelectedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates a new instance of the <see cref="PrinterSelectedEventArgs"/> class using the specified
        /// printer information.
        /// </summary>
        /// <param name="printer">Selected printer model</param>
        public PrinterSelectedEventArgs(PrinterModel printer)
        {
            // Set once at construction and never changed.
            Printer = printer;
        }
        /// <summary>
        /// Gets the selected printer's model
        /// </summary>
        public PrinterModel Printer { get; }
    }
}
