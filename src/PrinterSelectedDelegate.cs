namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>Handles a printer being selected.</summary>
    /// <param name="sender">The sender.</param>
    /// <param name="args">The selected printer.</param>
    public delegate void PrinterSelectedDelegate(object sender, PrinterSelectedEventArgs args);
}
