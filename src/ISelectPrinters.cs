namespace Torlafen.Installer.Application.ViewModel
{
    using Torlafen.Common.Logging;

    /// <summary>Provides an interface for the selecting printers view model.</summary>
    public interface ISelectPrinters
    {
        /// <summary>
        /// Gets the command to confirm printer selection when more than one printer type is supported.
        /// </summary>
        System.Windows.Input.ICommand ConfirmSelectionCommand { get; }

        /// <summary>
        /// Gets or sets the currently selected printer from the printer selection list.
        /// </summary>
        PrinterModel? SelectedPrinter { get; set; }

        /// <summary>
        /// Select printer by model directly. If the model selection is not already available, does nothing.
        /// </summary>
        /// <param name="model">The model to select.</param>
        void SelectFromModel(PrinterModel model);
    }
}
