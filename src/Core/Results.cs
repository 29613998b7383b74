namespace Sweep.Core;

/// <summary>The result of an action.</summary>
/// <param name="Cancelled">Backed out by choice, which is a completed instruction rather than a failure.</param>
public sealed record ActionResult(bool Ok, string Message, bool Cancelled = false)
{
    public static ActionResult Done(string message) => new(true, message);
    /// <summary>
    /// Cancelled results still carry Ok false; check Cancelled before reporting failure.
    /// </summary>
    public static ActionResult Fail(string message, bool cancelled = false) => new(false, message, cancelled);
}
