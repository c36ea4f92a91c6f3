namespace ObnoRix.Utils;

// A boolean input that fires an action once on the false->true transition.
public sealed class ActionLatch
{
    bool _previous;

    // Decided by the first Fire() of each solution and returned by every later one.
    bool? _decision;
    public void BeginSolution() => _decision = null;

    public bool Fire(int iteration, bool request)
    {
        // Iteration 0 always decides again, even if a decision is already held, so a missed
        // BeginSolution cannot carry a stale result into a new solution.
        if (!_decision.HasValue || iteration == 0)
        {
            _decision = request && !_previous;
            _previous = request;
        }
        // A false request always returns false, even in a solution that decided to fire.
        return _decision.Value && request;
    }
}
