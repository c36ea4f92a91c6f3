/*
 * Turns Escape presses into cancellation while an instance lives. A thread-pool timer polls the
 * key every 100 ms and cancels a token handed to BlankCancellation.Scope. Disposal ends that scope
 * first, then stops the timer and frees the source.
 */
using System;
using System.Threading;
using Grasshopper.Kernel;

namespace ObnoRix.Utils
{
    internal sealed class EscapeWatch : IDisposable
    {
        private readonly CancellationTokenSource _source = new();
        private readonly Timer _timer;
        private readonly IDisposable _scope;

        public EscapeWatch()
        {
            _timer = new Timer(_ =>
            {
                try
                {
                    if (GH_Document.IsEscapeKeyDown()) _source.Cancel();
                }
                catch
                {
                }
            }, null, 100, 100);
            _scope = ToolCore.Blank.BlankCancellation.Scope(_source.Token);
        }

        public void Dispose()
        {
            _scope.Dispose();
            _timer.Dispose();
            _source.Dispose();
        }
    }
}
