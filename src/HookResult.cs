/*
 * Declares HookResult's six named outcomes; None, listed first, is its zero default.
 */
namespace Versus.Setup {
    enum HookResult {
        None,
        Ok,
        Failed,
        TimedOut,
        Missing,
        NotStarted,
    }
}
