using System.Diagnostics.CodeAnalysis;
using Torlafen.Common.UI.WPF;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// Adds a boolean flag called 'Should' to anything.
    /// </summary>
    /// <typeparam name="T">Any type.</typeparam>
    public class ShouldDecorator<T>: ViewModelBase
    {
        /// <summary>
        /// Defaults to true, so every listed item starts out checked.
        /// </summary>
        private bool _shouldDo = true;

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        public ShouldDecorator(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Gets the decorated value.
        /// </summary>
        public T Value { get; }

        /// <summary>
        /// Gets or sets a flag indicating if the <see cref="Value"/> should perform its main function.
        /// </summary>
        public bool Should
        {
            get => _shouldDo;
            set
            {
                // Raises PropertyChanged on every set, even when the value does not change.
                _shouldDo = value;
                OnPropertyChanged(nameof(Should));
            }
        }
    }
}
