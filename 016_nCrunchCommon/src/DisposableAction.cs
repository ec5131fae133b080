/*
 * Runs the supplied action each time Dispose is called, so a using block executes it on exit.
 */
using System;

namespace nCrunch.Common
{
    public class DisposableAction : IDisposable
    {
        private readonly Action _onExitContextAction;

        public DisposableAction(Action onExitContextAction)
        {
            _onExitContextAction = onExitContextAction;
        }

        public void Dispose()
        {
            _onExitContextAction();
        }
    }
}
