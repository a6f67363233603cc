using System.Text.Json;
using Zalrevan.Core;

public class TunnelConfigurationTests
{
    private const string Own = "gj/KWTScxiLv5Ive1a1hKRgLfPe7cGS4RqAfuJqP5Vk=";
    private const string Peer = "RdVPZX3+8xdB0t5ZXhnh5Xtf4dO+YIeSklVaIpSIELo=";
    /// <summary>
    /// Only "relayed" has a relay. "plain" is IPv6 and "named" is a host name.
    /// </summary>
    private static readonly IReadOnlyList<ApprovedGateway> Gateways =
    [
        new("relayed", "192.0.2.10", 51820, new ApprovedRelay("192.0.2.20")),
        new("plain", "2001:db8::1", 51820, null),
        new("named", "vpn.example.net", 51820, null)
    ];

    private static LocalIdentity Identity(string code, string endpoint = "192.0.2.10") => new()
    {
        PrivateKey = Own,
        Provision = new(Guid.NewGuid(), true, "100.64.0.2", endpoint, 51820, Peer, code)
    };

    /// <summary>
    /// Returns the message of the SafeFailure that render must throw.
    /// </summary>
    private static string Refusal(Action render) => Assert.Throws<SafeFailure>(render).Message;

    [Fact]
    public void RendersTheStandardFormFromTheServiceJsonAgainstTheShippedList()
    {
        // With $$ only {{Peer}} is interpolated, so the single braces stay JSON.
        var provision = JsonSerializer.Deserialize<Provision>($$"""
            {"device_id":"6f1c2a9e-3b7d-4e5a-9c1f-2d8b7a6e4f30","desired_present":true,
             "vpn_address":"100.64.0.2/32","gateway_endpoint":"198.51.100.10","gateway_listen_port":51000,
             "gateway_public_udp_port":51820,"gateway_wireguard_public_key":"{{Peer}}","gateway_code":"placeholder-1"}
            """);
        var configuration = TunnelConfiguration.From(new LocalIdentity { PrivateKey = Own, Provision = provision });
        // The port comes from gateway_public_udp_port (51820), not gateway_listen_port (51000),
        // and the /32 of vpn_address is kept.
        Assert.Equal(
            $"[Interface]\nPrivateKey = {Own}\nAddress = 100.64.0.2/32\nDNS = 1.1.1.1\nMTU = 1280\n\n" +
            $"[Peer]\nPublicKey = {Peer}\nEndpoint = 198.51.100.10:51820\nAllowedIPs = 0.0.0.0/0, ::/0\n" +
            "PersistentKeepalive = 25\n",
            configuration.Render());
    }

    [Fact]
    public void RelayGoesThroughTheLocalRelayAndIPv6IsBracketed()
    {
        var relayed = TunnelConfiguration.From(Identity("relayed"), true, Gateways);
        // With relay on, Endpoint becomes the gateway's relay address.
        Assert.Equal("192.0.2.20", relayed.Endpoint);
        var text = relayed.Render(Gateways);
        Assert.Contains("Endpoint = 127.0.0.1:51821\nAllowedIPs = 0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1\n", text);
        Assert.Contains("Endpoint = [2001:db8::1]:51820\n",
            TunnelConfiguration.From(Identity("plain", "2001:db8::1"), false, Gateways).Render(Gateways));
    }

    [Fact]
    public void RefusesWhatIsNotApproved()
    {
        Assert.Equal("Set up this Windows device first.",
            Refusal(() => TunnelConfiguration.From(new LocalIdentity(), false, Gateways)));
        Assert.StartsWith("This app does not recognise",
            Refusal(() => TunnelConfiguration.From(Identity("unknown"), false, Gateways)));
        Assert.StartsWith("HTTPS relay is not available",
            Refusal(() => TunnelConfiguration.From(Identity("plain", "2001:db8::1"), true, Gateways)));
        Assert.StartsWith("The server address is unexpected",
            Refusal(() => TunnelConfiguration.From(Identity("relayed", "192.0.2.11"), false, Gateways)));
        var configuration = TunnelConfiguration.From(Identity("relayed"), false, Gateways);
        // Render checks against the list again, so changes made after From are refused.
        configuration.Port = 51821;
        Assert.StartsWith("The server address is unexpected", Refusal(() => configuration.Render(Gateways)));
        configuration.Port = 51820;
        configuration.Relay = true;
        Assert.Equal("The HTTPS relay address is unexpected for the assigned server.",
            Refusal(() => configuration.Render(Gateways)));
        configuration.Endpoint = "vpn.example.net";
        Assert.StartsWith("HTTPS relay needs an IPv4", Refusal(() => configuration.Render(Gateways)));
    }

    [Fact]
    public void RefusesMalformedKeysAddressesEndpointsAndPorts()
    {
        TunnelConfiguration Changed(Action<TunnelConfiguration> change)
        {
            var configuration = TunnelConfiguration.From(Identity("relayed"), false, Gateways);
            change(configuration);
            return configuration;
        }
        // Refused here are text that is not base64 and 32-byte and 31-byte values the key check
        // rejects.
        foreach (var key in new[] { "not-a-key", Convert.ToBase64String(new byte[32]), Convert.ToBase64String(new byte[31]) })
            Assert.Equal("Invalid WireGuard key.", Refusal(() => Changed(c => c.PeerKey = key).Render(Gateways)));
        // A prefix other than the one given, loopback, multicast, a 0.x address, IPv6 and a
        // zero-padded octet are all refused.
        foreach (var address in new[] { "100.64.0.2/24", "127.0.0.1", "224.0.0.1", "0.1.2.3", "2001:db8::2", "100.064.0.2" })
            Assert.Equal("Invalid VPN address from service.", Refusal(() => Changed(c => c.Address = address).Render(Gateways)));
        // Refused here are unspecified, loopback and multicast addresses, localhost, a three-part
        // IPv4 and a label with an underscore.
        foreach (var endpoint in new[] { "0.0.0.0", "127.0.0.1", "ff02::1", "239.1.1.1", "localhost", "1.2.3", "bad_label.example" })
            Assert.Equal("Invalid VPN endpoint.", Refusal(() => Changed(c => c.Endpoint = endpoint).Render(Gateways)));
        Assert.Equal("Invalid VPN endpoint port.", Refusal(() => Changed(c => c.Port = 0).Render(Gateways)));
    }
}
