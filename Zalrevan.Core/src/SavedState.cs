/*
 * Holds persisted client settings and per-account device identities, plus the exception type that
 * carries a message and an optional status. AccountKey folds an email to trimmed lowercase, so
 * addresses differing only in case or surrounding spaces give the same key.
 */
namespace Zalrevan.Core;
public sealed class LocalIdentity
{
    public string PrivateKey { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public Provision? Provision { get; set; }
}
public sealed class SavedState
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Token { get; set; } = "";
    public bool RememberSignIn { get; set; } = true;
    public string RelayTicket { get; set; } = "";
    public bool UseHttpsRelay { get; set; }
    public bool ConnectionMethodChosen { get; set; }
    public Dictionary<string, LocalIdentity> Identities { get; set; } = new();
    public static string AccountKey(string email) => email.Trim().ToLowerInvariant();
}
public sealed class SafeFailure : Exception
{
    /// <summary>
    /// Status is 0 when none is given.
    /// </summary>
    public SafeFailure(string message, int status = 0) : base(message) => Status = status;
    public int Status { get; }
}
