/*
 * Lets the user pick one printer model from a fixed list and, once the choice is confirmed, moves
 * the page navigator forward. A single model is preselected, several models start with no
 * selection, and an empty list is rejected at construction. The confirm command is enabled only
 * while a model is selected.
 */
namespace Torlafen.Installer.Application.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Input;

    using Torlafen.Common.Logging;
    using Torlafen.Common.UI.WPF;
    using Torlafen.Common.UI.WPF.Command;

    /// <summary>
    /// Handles dislplaying available printer to install and communicating the installer
    /// state to change when the confirmation command is executed.
    /// </summary>
    public class SelectPrinterViewModel : ViewModelBase, ISelectPrinters
    {
        /// <summary>Backing field for SelectedPrinter property.</summary>
        private PrinterModel? _selectedPrinter;

        /// <summary>
        /// Initalizes a new instane of the <see cref="SelectPrinterViewModel"/> class. The
        /// selectFromModels must not be empty.
        /// </summary>
        /// <param name="selectFromModels">Printer models to choose from.</param>
        /// <param name="pageNavigator">
        /// Page navigation service for moving to the setup page when a selection is confirmed.
        /// </param>
        /// <param name="trace">For logging.</param>
        /// <exception cref="ArgumentException">When selectFromModels is empty.</exception>
        public SelectPrinterViewModel(
            IEnumerable<PrinterModel> selectFromModels,
            INavigatePages pageNavigator,
            ITrace trace)
        {
            // Trace must be set before SelectedPrinter is assigned below, because the setter logs
            // through it.
            this.PageNavigator = pageNavigator;
            this.Trace = trace;

            // The sequence is kept as given and enumerated again by Count, First and any binding,
            // so a lazy query runs again each time.
            this.PrinterSelection = selectFromModels;

            var modelCount = this.PrinterSelection.Count();

            // Example: two models leave SelectedPrinter null, so confirming stays disabled until
            // the user picks one. One model is selected at once. Zero models throw
            // ArgumentException before the command is created.
            if (modelCount > 1)
            {
                this.SelectedPrinter = null;
            }
            else if (modelCount == 1)
            {
                this.SelectedPrinter = this.PrinterSelection.First();
            }
            else
            {
                throw new ArgumentException("Select printers was created with a printer list with no elements");
            }

            // The can-execute delegate reads SelectedPrinter each time it is queried, so the
            // command's enabled state follows the current selection.
            this.ConfirmSelectionCommand = new RelayCommand(_ => this.ConfirmSelection(), _ => this.SelectedPrinter.HasValue);
        }

        /// <summary>
        /// Gets the service to move to select components page on confirmation of the selection.
        /// </summary>
        public INavigatePages PageNavigator { get; }

        /// <summary>
        /// Gets the trace for tracing changes in selected and confirmation of the selection.
        /// </summary>
        public ITrace Trace { get; }

        /// <summary>
        /// Gets the Command to execute when the user confirms selection of a printer to install.
        /// </summary>
        public ICommand ConfirmSelectionCommand { get; }

        /// <summary>
        /// Attempts to confirm a selection if one has been made. This will reset the
        /// selecComponentsViewModel with the correct printer for install and change the installer
        /// state to SelectComponents.
        /// </summary>
        /// <exception cref="InvalidOperationException">If no printer has been selected.</exception>
        private void ConfirmSelection()
        {
            // Guards direct calls; through the command this branch is not reached, because
            // can-execute requires a value.
            if (!this.SelectedPrinter.HasValue)
            {
                throw new InvalidOperationException("Selected Printer cannot be confirmed if it is null");
            }

            this.Trace.Info($"Printer selection confirmed. [Model: {this.SelectedPrinter}]");
            // false asks the navigator not to reset the installation state when leaving this page.
            this.PageNavigator.NextPage(false);
        }

        /// <summary>
        /// Gets the set of available printers to chose from.
        /// </summary>
        public IEnumerable<PrinterModel> PrinterSelection { get; }

        /// <summary>
        /// Gets or sets the temporarily selected printer. On selection, sets the EULA
        /// view model to a view model with the correct version of the EULA (if availabe) or
        /// defaults to V1 by sending 'null' for the printer model. This is so that the user is
        /// able to click 'next' to expose the confirm selection to the user. The user may have to
        /// scroll the list and hurt the experience of having the confirmation button could double
        /// expose if we do not.
        /// </summary>
        public PrinterModel? SelectedPrinter
        {
            get => this._selectedPrinter;
            set
            {
                // Null is accepted and clears the selection. Every assignment logs and notifies,
                // including the one the constructor makes.
                this._selectedPrinter = value;
                this.OnPropertyChanged(nameof(this.SelectedPrinter));
                this.Trace.Info($"Printer temporarily selected. [Model: {this.SelectedPrinter}]");
            }
        }

        /// <summary>
        /// Method to express a desired printer selection that should be confirmed. If the printer
        /// model is not selectable, selects no printer. Either way, if the button cannot be
        /// 'confirmed' due to the printer selection / unselpntilsection not changing, the element
        /// will not move. Should be bound to a UI element that can help the user understant what
        /// they have selected, or use the SelectedPrinter call back.
        /// </summary>
        /// <param name="model">The printer model to set as the selection.</param>
        public void SelectFromModel(PrinterModel model)
        {
            // Assigns the model through the setter, so it is logged and announced like a selection
            // made by the user.
            this.SelectedPrinter = model;
        }
    }
}
