/*
 * Ties one text field of the registration form to a StringQueryBuilder. Value reads and writes the
 * builder, and IsValid gives bindings a live required-field check. CheckErrors records the same
 * check in HasErrors and ErrorValue, but only when it is called.
 */
namespace Torlafen.Installer.Application.ViewModel
{
    using Torlafen.Zoho;

    /// <summary>
    /// Represents a single element of a Zoho user-input form with a string data type representation.
    /// </summary>
    public class StringZohoFormElement : ZohoFormElement
    {
        /// <summary>Initializes a new instance of the <see cref="StringZohoFormElement"/> class.</summary>
        /// <param name="stringQuery">The Zoho data structure for the data entry.</param>
        /// <param name="isRequired">Flag field denoting if the element requires data entry.</param>
        public StringZohoFormElement(StringQueryBuilder stringQuery, bool isRequired) : base(isRequired)
        {
            this.Builder = stringQuery;
        }

        /// <summary>
        /// Gets the builder structure that contributes to the larger Zoho registration data structure.
        /// </summary>
        public StringQueryBuilder Builder { get; }

        /// <summary>
        /// Gets or sets the value of the Zoho data structure that will be submitted to the API.
        /// </summary>
        public string Value
        {
            get => this.Builder.Value;
            set
            {
                this.Builder.Value = value;
                // IsValid depends on Value, so its change is raised too. HasErrors is left alone
                // and keeps the result of the last CheckErrors call.
                this.OnPropertyChanged(nameof(this.Value));
                this.OnPropertyChanged(nameof(this.IsValid));
            }
        }

        /// <summary>
        /// Checks the user input and handles any errors if needed.
        /// </summary>
        /// <returns>True if there is an error, false otherwise.</returns>
        public override bool CheckErrors()
        {
            // Only emptiness is checked: a single space counts as filled, and an optional field
            // never reports an error. Example: a required field with Value null gives
            // MissingRequired and returns true; after the user types "A", the next call clears
            // both and returns false.
            if (this.IsRequired && string.IsNullOrEmpty(this.Value))
            {
                this.HasErrors = true;
                this.ErrorValue = ZohoErrorType.MissingRequired;
                return true;
            }
            else
            {
                this.HasErrors = false;
                this.ErrorValue = ZohoErrorType.None;
                return false;
            }
        }

        /// <summary>
        /// Gets if the element's value is valid.
        /// </summary>
        public bool IsValid => !this.IsRequired || !string.IsNullOrEmpty(this.Value);
    }
}
