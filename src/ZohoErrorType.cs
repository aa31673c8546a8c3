    namespace Torlafen.Installer.Application.ViewModel
    {
        /// <summary>
        /// Represents types of errors possible during a ZohoFormElement.CheckErrors() call.
        /// </summary>
        public enum ZohoErrorType
        {
            /// <summary>
            /// No error.
            /// </summary>
            None,

            /// <summary>
            /// The element is required but its value is empty.
            /// </summary>
            MissingRequired,

            /// <summary>
            /// Value is not a valid email address.
            /// </summary>
            InvalidEmail,

            /// <summary>
            /// Value is not a valid phone number.
            /// </summary>
            InvalidPhone,
        }
    }
