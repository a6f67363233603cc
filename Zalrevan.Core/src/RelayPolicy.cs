/*
 * Holds the rules for the HTTPS relay that carries WireGuard traffic over a WebSocket: endpoint
 * constants, retry backoff, which HTTP statuses and close codes are worth retrying, ticket format
 * checks, when to renew or switch to the relay automatically, and the messages shown for failures.
 * Every member is a static function of its arguments alone, so callers supply all state each time.
 */
namespace Zalrevan.Core;
public static class RelayPolicy
{
    public const string Path = "/api/v1/transport/wireguard";
    public const string Subprotocol = "zalrevan-wg-v1";
    /// <summary>
    /// 65507 is the largest UDP payload over IPv4.
    /// </summary>
    public const int MaximumDatagram = 65507;
    public const int LocalPort = 51821;
    public const int MaximumQueuedBytes = 32768;
    public const int SocketSendBufferBytes = 65536;
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60)
    ];
    public static TimeSpan? RetryDelay(int attempt) =>
        attempt < 0 ? null : RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)];
    public static bool RetryableHttp(int? status) =>
        status is null or 0 or 409 or 429 || status is >= 500 and <= 599;
    public static bool RetryableClose(int code) =>
        code is 1001 or 1006 or 1011 or 1012 or 1013 or 4409;
    public static bool ValidTicket(string ticket) =>
        ticket.Length is >= 24 and <= 504 &&
        ticket.StartsWith("npt_", StringComparison.Ordinal) &&
        ticket.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    public static bool RelayMissing(bool tunnelActive, bool relayMode, bool relayCarrying) =>
        tunnelActive && relayMode && !relayCarrying;
    public static bool RenewalDue(bool relayMissing, bool signedIn, long msSinceLastAttempt) =>
        relayMissing && signedIn && (msSinceLastAttempt < 0 || msSinceLastAttempt >= 60000);
    public static bool RenewalWaitResets(bool tunnelActive, bool relayMode, bool relayOpen) =>
        !tunnelActive || !relayMode || relayOpen;
    public static bool AutomaticRelayDue(
        bool methodChosen,
        bool relayMode,
        bool tunnelActive,
        TunnelHealth health,
        bool reachedThisConnection,
        bool attemptedThisConnection,
        bool signedIn,
        bool relayAvailable) =>
        !methodChosen && !relayMode &&
        tunnelActive &&
        health is TunnelHealth.Stalled or TunnelHealth.NoTunnelReply &&
        !reachedThisConnection &&
        !attemptedThisConnection &&
        signedIn &&
        relayAvailable;
    /// <summary>
    /// Once the user has chosen a method their choice stands; otherwise the relay is used only if
    /// it is both requested and available.
    /// </summary>
    public static bool UseRelay(bool useHttpsRelay, bool methodChosen, bool relayAvailable) =>
        methodChosen ? useHttpsRelay : useHttpsRelay && relayAvailable;
    public static string Message(int? status) => status switch
    {
        401 => "Relay access expired",
        403 => "Subscription or device access unavailable",
        404 => "HTTPS relay not enabled on this server",
        409 => "Previous HTTPS session still closing · retrying",
        _ => "HTTPS relay unavailable"
    };
    public static string CloseMessage(int code) => code switch
    {
        4401 => "Relay access expired",
        4403 => "Subscription or device authorization unavailable",
        _ => "HTTPS session ended"
    };
}
