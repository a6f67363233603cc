using System.Text.Json;
using Zalrevan.Core;

public class PolicyTests
{
    /// <summary>
    /// A fixed clock keeps the Remaining and health results repeatable.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void EmailIsTrimmedAndMalformedAddressesAreRefused()
    {
        Assert.Equal("Ann@Example.com", RegistrationPolicy.Email("  Ann@Example.com "));
        // Refused here are a display-name form, a single-label host, a newline that would add a
        // header line, and a 255-character address.
        foreach (var address in new[] { "", "Ann <ann@example.com>", "ann@localhost", "ann@example.com\nBcc: x@example.com", new string('a', 250) + "@x.io" })
            Assert.Equal("Enter a valid email address.", Assert.Throws<SafeFailure>(() => RegistrationPolicy.Email(address)).Message);
    }

    [Fact]
    public void SignupCodeAndPasswordRules()
    {
        // Only digits are kept, cut to six: "12-34 5678" gives "123456". Null gives "".
        Assert.Equal("123456", SignupCodePolicy.Normalize("12-34 5678"));
        Assert.Equal("", SignupCodePolicy.Normalize(null));
        // "twelve chars" has 12 characters and "eleven char" has 11, so the password limit sits
        // between them.
        Assert.True(SignupCodePolicy.CanSubmit("123456", "twelve chars"));
        Assert.False(SignupCodePolicy.CanSubmit("12345", "twelve chars"));
        Assert.False(SignupCodePolicy.CanSubmit("123456", "eleven char"));
        // 404 and 503 fall back to the link. 400 and 0 do not.
        Assert.Equal([true, true, false, false], new[] { 404, 503, 400, 0 }.Select(SignupCodePolicy.ShouldFallBackToLink));
    }

    [Fact]
    public void EntitlementFromTheServiceJson()
    {
        var entitlement = JsonSerializer.Deserialize<Entitlement>(
            """{"status":"active","created_at":null,"valid_from":"2026-12-01T00:00:00Z","valid_until":"2026-12-16T16:30:45Z"}""")!;
        Assert.True(entitlement.IsValid(Now));
        // valid_until is 3 days, 4 hours, 30 minutes and 45 seconds after Now. The seconds are not
        // shown.
        Assert.Equal("3 days, 4 hours, 30 minutes", entitlement.Remaining(Now));
        Assert.Equal("No scheduled expiry", (entitlement with { ValidUntil = null }).Remaining(Now));
        // At exactly valid_until access has already ended, and one second before valid_from it has
        // not begun.
        Assert.Equal("No current access", entitlement.Remaining(entitlement.ValidUntil!.Value));
        Assert.False((entitlement with { Status = "paused" }).IsValid(Now));
        Assert.False(entitlement.IsValid(entitlement.ValidFrom.AddSeconds(-1)));
    }

    [Fact]
    public void ServerAssignmentFindsByCodeOrTheOnlyServer()
    {
        Server one = new("a", "eu", "up"), two = new("b", "us", "up");
        Assert.Equal(two, ServerAssignment.Find([one, two], "b"));
        Assert.Null(ServerAssignment.Find([one, two], "c"));
        Assert.Equal(one, ServerAssignment.Find([one], null));
        // An empty code with two servers finds nothing. Only a null code with a single server
        // picks that server.
        Assert.Null(ServerAssignment.Find([one, two], ""));
        Assert.Null(ServerAssignment.Find(null, "a"));
    }

    [Fact]
    public void ThemePaletteLoadsLightOrFallsBackToDark()
    {
        var light = ThemePalette.Load("light");
        var dark = ThemePalette.Load("anything");
        string[] tokens = ["Canvas", "Surface", "Border", "Text", "Muted", "Action", "OnAction", "Success", "Danger"];
        Assert.Equal(tokens.Order(), light.Keys.Order());
        Assert.Equal(tokens.Order(), dark.Keys.Order());
        Assert.NotEqual(light["Canvas"], dark["Canvas"]);
        // Colours must be six uppercase hex digits after '#'.
        Assert.All(light.Values.Concat(dark.Values), colour => Assert.Matches("^#[0-9A-F]{6}$", colour));
    }

    [Fact]
    public void HealthFollowsStateHandshakeAndReplies()
    {
        var handshake = Now.ToUnixTimeSeconds();
        Assert.Equal(TunnelHealth.Down, TunnelHealthPolicy.Evaluate(TunnelState.Disconnected, 0, true, 0, handshake, Now));
        Assert.Equal(TunnelHealth.Unknown, TunnelHealthPolicy.Evaluate(TunnelState.Starting, 0, true, 0, handshake, Now));
        // A handshake 180 seconds old is recent. At 181 seconds, with the second argument at
        // 19,999, the result is Waiting, and at 20,000 with no handshake it is Stalled.
        Assert.Equal(TunnelHealth.RecentHandshake, TunnelHealthPolicy.Evaluate(TunnelState.Active, 60_000, true, 1_000, handshake - 180, Now));
        Assert.Equal(TunnelHealth.RecentTunnelReply, TunnelHealthPolicy.Evaluate(TunnelState.Active, 60_000, false, -1, 0, Now, true, 15_000));
        Assert.Equal(TunnelHealth.NoTunnelReply, TunnelHealthPolicy.Evaluate(TunnelState.Active, 30_000, false, -1, 0, Now, tunnelReplyFailures: 3));
        // Two reply failures are not enough for NoTunnelReply. Three are.
        Assert.Equal(TunnelHealth.Unknown, TunnelHealthPolicy.Evaluate(TunnelState.Active, 30_000, true, 16_000, 0, Now, tunnelReplyFailures: 2));
        // A handshake 6 seconds in the future gives Unknown.
        Assert.Equal(TunnelHealth.Unknown, TunnelHealthPolicy.Evaluate(TunnelState.Active, 60_000, true, 0, handshake + 6, Now));
        Assert.Equal(TunnelHealth.Waiting, TunnelHealthPolicy.Evaluate(TunnelState.Active, 19_999, true, 0, handshake - 181, Now));
        Assert.Equal(TunnelHealth.Stalled, TunnelHealthPolicy.Evaluate(TunnelState.Active, 20_000, true, 0, 0, Now));
    }

    [Fact]
    public void SinglePeerParsesOneKeyAndEpoch()
    {
        const string key = "RdVPZX3+8xdB0t5ZXhnh5Xtf4dO+YIeSklVaIpSIELo=";
        // Blank lines around the single key-tab-epoch line are tolerated.
        Assert.True(TunnelHealthPolicy.TryParseSinglePeer($"\n{key}\t1765627200\n", out var epoch));
        Assert.Equal(1765627200, epoch);
        // Refused here are two peers, a negative or plus-signed epoch, a space separator, a
        // malformed key and a 250-digit epoch.
        foreach (var output in new[] { $"{key}\t1\n{key}\t2", $"{key}\t-1", $"{key}\t+5", $"{key} 1 2", "bad\t1", $"{key}\t{new string('1', 250)}" })
            Assert.False(TunnelHealthPolicy.TryParseSinglePeer(output, out _));
    }

    [Fact]
    public void SetupDiagnosticReplyAndMessage()
    {
        // An unknown stage and a code above 65535 both collapse to "FAILED:request:0".
        Assert.Equal("FAILED:request:0", TunnelSetupDiagnostic.Reply("unknown", 70000));
        Assert.Equal("Another VPN setup action is running, or its lock is inaccessible. [VPN:lock:5]",
            TunnelSetupDiagnostic.Message(TunnelSetupDiagnostic.Reply("lock", 5)));
        Assert.Equal("The VPN setup request could not be completed. [VPN:configuration:0]",
            TunnelSetupDiagnostic.Message("FAILED:configuration:0"));
        // A reply needs the FAILED prefix, a known stage and a code from 0 to 65535, or the
        // generic message is shown.
        foreach (var reply in new[] { null, "FAILED:lock", "FAILED:nope:1", "FAILED:lock:-1", "FAILED:lock:65536", "OK:lock:1" })
            Assert.Equal("VPN setup failed without a valid diagnostic. No connection was confirmed.", TunnelSetupDiagnostic.Message(reply));
    }

    [Fact]
    public void RelayRetriesTicketsAndRenewal()
    {
        // A negative attempt gives no retry. Attempt 0 waits 2 seconds, and later attempts are
        // capped at 60 seconds.
        Assert.Equal([null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60)],
            new[] { -1, 0, 5, 9 }.Select(RelayPolicy.RetryDelay));
        // No status (null or 0), 409 and 503 are retried. 404 and 600 are not.
        Assert.Equal([true, true, true, true, false, false], new int?[] { null, 0, 409, 503, 404, 600 }.Select(RelayPolicy.RetryableHttp));
        Assert.True(RelayPolicy.RetryableClose(4409));
        Assert.False(RelayPolicy.RetryableClose(1000));
        Assert.True(RelayPolicy.ValidTicket("npt_" + new string('a', 20)));
        Assert.False(RelayPolicy.ValidTicket("npt_" + new string('a', 19)));
        // This is 20 characters after "npt_", but '!' is not an accepted ticket character.
        Assert.False(RelayPolicy.ValidTicket("npt_" + new string('a', 19) + "!"));
        Assert.False(RelayPolicy.ValidTicket("xpt_" + new string('a', 20)));
        Assert.True(RelayPolicy.RelayMissing(true, true, false));
        Assert.True(RelayPolicy.RenewalDue(true, true, -1));
        // -1 counts as due, and 59,999 does not.
        Assert.False(RelayPolicy.RenewalDue(true, true, 59_999));
        Assert.True(RelayPolicy.RenewalWaitResets(true, true, true));
        Assert.False(RelayPolicy.RenewalWaitResets(true, true, false));
    }

    [Fact]
    public void RelaySwitchChoiceAndMessages()
    {
        Assert.True(RelayPolicy.AutomaticRelayDue(false, false, true, TunnelHealth.NoTunnelReply, false, false, true, true));
        // Each refused case differs from the accepted one in a single argument or in the health
        // value.
        Assert.False(RelayPolicy.AutomaticRelayDue(true, false, true, TunnelHealth.Stalled, false, false, true, true));
        Assert.False(RelayPolicy.AutomaticRelayDue(false, false, true, TunnelHealth.Waiting, false, false, true, true));
        Assert.False(RelayPolicy.AutomaticRelayDue(false, false, true, TunnelHealth.Stalled, false, true, true, true));
        Assert.True(RelayPolicy.UseRelay(true, true, false));
        Assert.False(RelayPolicy.UseRelay(true, false, false));
        Assert.Equal("Relay access expired", RelayPolicy.Message(401));
        Assert.Equal("HTTPS relay unavailable", RelayPolicy.Message(null));
        Assert.Equal("Subscription or device authorization unavailable", RelayPolicy.CloseMessage(4403));
    }

    [Fact]
    public void AccountKeySharesOneIdentityAcrossCaseAndSpaces()
    {
        SavedState state = new();
        // The account key ignores case and surrounding spaces.
        state.Identities[SavedState.AccountKey(" Ann@Example.com ")] = new LocalIdentity { PublicKey = "k" };
        Assert.Equal("k", state.Identities[SavedState.AccountKey("ann@example.com")].PublicKey);
    }
}
