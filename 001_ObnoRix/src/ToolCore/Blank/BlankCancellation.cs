using System;
using System.Threading;

namespace ToolCore.Blank;

/// <summary>
/// Ambient cancellation for the long-running engines: a caller opens a <see cref="Scope"/> with its
/// token, and the solver loops poll <see cref="ThrowIfRequested"/> without the token being passed down.
/// </summary>
public static class BlankCancellation
{
    private static readonly AsyncLocal<CancellationToken> Current = new AsyncLocal<CancellationToken>();

    /// <summary>Throws <see cref="OperationCanceledException"/> when the current scope's token is cancelled.</summary>
    public static void ThrowIfRequested()
    {
        Current.Value.ThrowIfCancellationRequested();
    }

    /// <summary>Makes <paramref name="token"/> the current token until the returned scope is disposed.</summary>
    public static IDisposable Scope(CancellationToken token)
    {
        var previous = Current.Value;
        Current.Value = token;
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly CancellationToken _previous;
        private bool _disposed;

        public Restore(CancellationToken previous) { _previous = previous; }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Current.Value = _previous;
        }
    }
}
