using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    ///     Provides basic error tracking functionality
    /// using a Dictionary with generic error values.
    /// </summary>
    /// <typeparam name="TError">The type of the error.</typeparam>
    public class DictionaryDataErrorProvider<TError> : INotifyDataErrorInfo
    {
        /// <summary>
        ///     Occurs when the validation errors have changed for a property or for the entity.
        /// </summary>
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        ///     Gets a value that indicates whether the entity has validation errors.
        /// </summary>
        public bool HasErrors
        {
            // True while any property has an entry. ClearErrors removes whole entries, so no empty
            // lists are left behind to keep this true.
            get { return _errorsByPropertyName.Any(); }
        }

        /// <summary>
        ///     Adds the specified error to the errors collection if it is
        ///     not already present, while maintaining the existing errors for the given property.
        /// </summary>
        public void AddError(string propertyName, TError error)
        {
            // Unlike ClearErrors and GetErrors, a null propertyName is not mapped to the empty key
            // here, and the dictionary rejects a null key.
            if (!_errorsByPropertyName.ContainsKey(propertyName))
            {
                _errorsByPropertyName[propertyName] = new List<TError>();
            }

            // Duplicates, judged by Equals, are ignored and raise no ErrorsChanged.
            if (_errorsByPropertyName[propertyName].Contains(error))
            {
                return;
            }

            _errorsByPropertyName[propertyName]
                .Add(error);
            OnErrorsChanged(propertyName);
        }

        /// <summary>
        ///     Removes all errors for a particular property or when propertyName is null or empty,
        ///     it removes all entity-level errors.
        /// </summary>
        public void ClearErrors(string propertyName)
        {
            propertyName = propertyName ?? string.Empty;
            if (!_errorsByPropertyName.ContainsKey(propertyName))
            {
                return;
            }

            // ErrorsChanged is raised only when an entry was actually removed.
            _errorsByPropertyName.Remove(propertyName);
            OnErrorsChanged(propertyName);
        }

        /// <summary>
        ///     Gets the validation errors for a specified property or for the entire entity.
        /// </summary>
        /// <param name="propertyName">
        ///     The name of the property to retrieve validation errors for,
        ///     or null or Empty to retrieve entity-level errors.
        /// </param>
        /// <returns>
        ///     The errors for the property or entity.
        /// </returns>
        public IEnumerable GetErrors(string propertyName)
        {
            propertyName = propertyName ?? string.Empty;
            if (!_errorsByPropertyName.ContainsKey(propertyName))
            {
                // A property with no errors yields null, not an empty sequence.
                return null;
            }

            return _errorsByPropertyName[propertyName];
        }

        #region NotifyDataError Logic
        /// <summary>
        ///     Keeps track of the errors for the parent object,
        ///     indexed by the name of the properties with errors.
        /// </summary>
        private readonly Dictionary<string, List<TError>> _errorsByPropertyName
            = new Dictionary<string, List<TError>>();

        /// <summary>
        ///     Called when the validation errors have changed for a property or for the entity.
        /// </summary>
        private void OnErrorsChanged(string propertyName)
        {
            // Raised synchronously on the thread that changed the errors.
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
        #endregion NotifyDataError Logic
    }
}
