namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// Provides an interface for simple window management.
    /// </summary>
    public interface IWindowService
    {
        /// <summary>
        /// Display the window type associated with the provided viewmode instance as a dialog
        /// modal, i.e. no other window can steal focus until the callee's viewmodel returns true or
        /// false.
        /// </summary>
        /// <param name="viewmodelInstance">
        /// An instance of a viewmodel that has a defined window type.
        /// </param>
        /// <returns>Null or boolean.</returns>
        bool? DisplayModalViewModel(object viewmodelInstance);

        /// <summary>
        /// Display the window type associated with the provided viewmode instance as a modeless
        /// window, i.e. other windows can steal focus at any time.
        /// </summary>
        /// <param name="viewmodelInstance">
        /// An instance of a viewmodel that has a defined window type.
        /// </param>
        void DisplayModelessViewModel(object viewmodelInstance);
    }
}
