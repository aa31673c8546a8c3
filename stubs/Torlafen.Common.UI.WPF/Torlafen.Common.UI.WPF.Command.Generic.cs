// Stand-in for the maker's Torlafen.Common.UI.WPF.Command.Generic namespace: the typed relay
// command and the command that awaits its function.
namespace Torlafen.Common.UI.WPF.Command.Generic
{
    using System;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using Torlafen.Common.UI.WPF.Command;

    public class RelayCommand<T> : ICommand, IRaiseCanExecuteChanged
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute((T)parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class AsyncCommand<TParameter, TResult> : ICommand, IAsyncCommand, IRaiseCanExecuteChanged
    {
        private readonly Func<TParameter, Task<TResult>> _execute;
        private readonly Predicate<TParameter> _canExecute;

        public AsyncCommand(Func<TParameter, Task<TResult>> execute, Predicate<TParameter> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute?.Invoke((TParameter)parameter) ?? true;

        /// <summary>Starts the function; <see cref="ExecuteAsync"/> gives its task.</summary>
        public async void Execute(object parameter) => await ExecuteAsync((TParameter)parameter);

        public Task<TResult> ExecuteAsync(TParameter parameter) => _execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
