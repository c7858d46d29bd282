namespace Flex.Services.Automations;

/// <summary>
/// An ambient switch for "don't run automations right now". While a <see cref="Enter"/> scope is
/// active, <see cref="AutomationTriggerCollector.CollectAsync"/> becomes a no-op — so the trigger
/// the collector would normally capture at the save site is silenced for the remainder of the
/// business operation.
///
/// <para><b>Why this exists:</b> automations apply any trigger to ANY user action. Bulk/system
/// operations must not each fire them, and — critically — the automation ITSELF must not fire the
/// rule that spawned it, or a rule like "email me when a customer is added" would send an email per
/// new customer <i>and then another for the notification it sends</i>. The distinction from
/// <see cref="AutomationSandboxOptions.SuppressExecution"/> is deliberate: that records a run as
/// matched-but-skipped (a demo feature, so matching is visibly exercisable), whereas this leaves no
/// trace at all — a system operation is simply outside the automation flow.</para>
///
/// <para>Backed by an <see cref="System.Threading.AsyncLocal{T}"/>, so the scope propagates across
/// awaits and into the work it wraps without leaking into unrelated requests.</para>
/// </summary>
public static class AutomationSuppression
{
    private sealed class Scope : IDisposable
    {
        private readonly bool _previous;
        private bool _disposed;

        public Scope(bool previous) => _previous = previous;

        public void Dispose()
        {
            // Guarded: a double-dispose must not clobber a NESTED scope's outer value.
            if (_disposed) return;
            // Marked before restoring so a second Dispose returns early and cannot overwrite a
            // value a later scope has set.
            _disposed = true;
            _suppressed.Value = _previous;
        }
    }

    /// <summary>
    /// AsyncLocal defaults to false, so code outside any scope is never suppressed. A value set
    /// inside an awaited callee does not flow back to its caller, so a scope only covers work
    /// started beneath it.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<bool> _suppressed = new();

    /// <summary>True while an <see cref="Enter"/> scope is active.</summary>
    public static bool IsSuppressed => _suppressed.Value;

    /// <summary>
    /// Suppresses automation triggers until the returned scope is disposed. Nests safely: entering a
    /// scope while one is already active leaves suppression on until the <i>outermost exiting</i>
    /// scope is disposed, because the inner scope restores the (still-true) prior value.
    /// </summary>
    public static IDisposable Enter()
    {
        // Capture the prior value so disposing restores it instead of forcing false. An inner
        // scope therefore cannot switch suppression off while an outer one is still open.
        var previous = _suppressed.Value;
        _suppressed.Value = true;
        return new Scope(previous);
    }
}
