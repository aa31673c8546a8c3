/*
 * Common base for registration form fields. It fixes at construction whether a field is required
 * and holds the error state that CheckErrors implementations set. That state raises change
 * notifications so the view can mark faulty fields.
 */
namespace Torlafen.Installer.Application.ViewModel
{
    using Torlafen.Common.UI.WPF;

    /// <summary>
    /// Represents a user input element on a Zoho user-input form.
    /// </summary>
    public abstract class ZohoFormElement : ViewModelBase
    {
        /// <summary>Holds the value for the HasErrors property.</summary>
        private bool _hasErrors;

        /// <summary>Holds the value for the ErrorValue property.</summary>
        private ZohoErrorType _errorValue;

        /// <summary>Initializes a new instance of the <see cref="ZohoFormElement"/> class.</summary>
        /// <param name="isRequired">Flag to denote whether the element requires user-input.</param>
        public ZohoFormElement(bool isRequired)
        {
            // IsRequired has no setter, so a field's required status cannot change after
            // construction.
            this.IsRequired = isRequired;
        }

        /// <summary>
        /// Gets or sets the error type reflected by the latest check errors call.
        /// </summary>
        public ZohoErrorType ErrorValue
        {
            get => this._errorValue;
            set
            {
                // Every assignment raises the change, even when the value stays the same.
                // StringZohoFormElement sets this together with HasErrors.
                this._errorValue = value;
                this.OnPropertyChanged(nameof(this.ErrorValue));
            }
        }

        /// <summary>
        /// Gets or sets whether the element has an error detected by the latest error check.
        /// </summary>
        public bool HasErrors
        {
            get => this._hasErrors;
            set
            {
                this._hasErrors = value;
                this.OnPropertyChanged(nameof(this.HasErrors));
            }
        }

        /// <summary>Gets whether the element must have a  valid representation.</summary>
        public bool IsRequired { get; }

        /// <summary>Checks the element state and updates its properties if an error is found.</summary>
        /// <returns>True if there is an error, false otherwise.</returns>
        public abstract bool CheckErrors();
    }
}
