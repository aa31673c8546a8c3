/*
 * Groups the operations of one install run and exposes a weighted total progress plus the
 * operation currently in progress. It listens to each operation's PropertyChanged and forwards the
 * changes as its own notifications.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Torlafen.Common.UI.WPF;

namespace Torlafen.Installer.Application.ViewModel
{
    public class OperationHost : ViewModelBase, IEnumerable<Operation>
    {
        private Operation _activeOperation;

        public OperationHost(params Operation[] operations)
        {
            this.BackingOperations = operations;

            foreach (Operation o in this.BackingOperations)
            {
                o.PropertyChanged += (s, a) =>
                {
                    if (a.PropertyName == nameof(Operation.State))
                    {
                        if (o.State == ActionState.InProgress)
                        {
                            // The most recent operation to enter InProgress becomes active. It
                            // stays active after it finishes, until another operation starts.
                            ActiveOperation = o;
                        }
                    }
                    else if (a.PropertyName == nameof(Operation.ProgressPercentage))
                    {
                        // TotalProgress is computed, so it is re-announced whenever any
                        // operation's percentage changes.
                        OnPropertyChanged(nameof(TotalProgress));
                    }
                };
            }
        }

        public Operation ActiveOperation
        {
            get => this._activeOperation;
            set
            {
                this._activeOperation = value;
                OnPropertyChanged(nameof(this.ActiveOperation));
            }
        }

        public double TotalProgress
        {
            get
            {
                int totalRelativeLength = this.BackingOperations.Sum(o => o.RelativeLength);
                // A weighted average by RelativeLength: a download of weight 2 at 0.5 and an
                // extract of weight 1 at 0 give (1.0 + 0) / 3 ≈ 0.33.
                return this.BackingOperations.Sum(o => o.ProgressPercentage * o.RelativeLength) / totalRelativeLength;
            }
        }

        private IEnumerable<Operation> BackingOperations { get; }

        public IEnumerator<Operation> GetEnumerator() => this.BackingOperations.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.BackingOperations.GetEnumerator();
    }
}
