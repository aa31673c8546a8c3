// Stand-in for the maker's Torlafen.Common.UI.WPF.MVVM namespace. There is no dispatcher here,
// so an action is run on the calling thread.
namespace Torlafen.Common.UI.WPF.MVVM
{
    using System;

    public interface IInteractionService
    {
        void Dispatch(Action action);
    }

    public class Win32InteractionService : IInteractionService
    {
        public void Dispatch(Action action) => action();
    }
}
