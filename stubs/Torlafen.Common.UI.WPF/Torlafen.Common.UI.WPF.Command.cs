// Stand-in for the maker's Torlafen.Common.UI.WPF.Command namespace: the relay command and the
// extension that raises CanExecuteChanged.
namespace Torlafen.Common.UI.WPF.Command
{
    using System;
    using System.Windows.Input;
    using Torlafen.Common.UI.WPF.Command.Generic;

    public class RelayCommand : ICommand, IRaiseCanExecuteChanged
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public interface IAsyncCommand
    {
    }

    /// <summary>Implemented by the command types of this library.</summary>
    internal interface IRaiseCanExecuteChanged
    {
        void RaiseCanExecuteChanged();
    }

    public static class CommandExtensions
    {
        /// <summary>
        /// Raises CanExecuteChanged on the commands of this library; any other value, null
        /// included, is ignored.
        /// </summary>
        public static void RaiseCanExecuteChanged(this ICommand command)
            => (command as IRaiseCanExecuteChanged)?.RaiseCanExecuteChanged();
    }
}
