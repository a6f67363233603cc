/*
 * Turns a device identity's provisioning data into WireGuard client configuration text and rejects
 * any value from the service that fails validation. From copies the keys, address, endpoint, port
 * and gateway code. It takes the approved relay's address as the endpoint when relay is requested.
 * Render then checks keys, address, port and endpoint, matches the gateway against the approved
 * list, and builds the [Interface] and [Peer] sections. In relay mode the peer endpoint becomes a
 * loopback port and the routes are split into halves.
 */
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net;
namespace Zalrevan.Core;
using System.Linq;

/// <summary>Service data used to render a client configuration.</summary>
public sealed class TunnelConfiguration
{
    public string PrivateKey { get; set; } = "";
    public string Address { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public int Port { get; set; }
    public string PeerKey { get; set; } = "";
    public bool Relay { get; set; }
    public string GatewayCode { get; set; } = "";

    public static TunnelConfiguration From(LocalIdentity identity,bool relay=false,
        IReadOnlyList<ApprovedGateway>? gateways=null)
    {
        // An identity without provisioning data cannot produce a configuration, so this throws
        // before any field is read.
        var p=identity.Provision??throw new SafeFailure(
            "Set up this Windows device first.");
        ApprovedGateways.Check(p,gateways);
        return new TunnelConfiguration {
            PrivateKey=identity.PrivateKey,Address=p.VpnAddress,
            Endpoint=relay
                ?ApprovedGateways.RelayOf(p,gateways).Address
                :p.GatewayEndpoint,
            Port=p.GatewayPublicUdpPort??p.GatewayListenPort,
            PeerKey=p.GatewayWireguardPublicKey,Relay=relay,
            GatewayCode=p.GatewayCode};
    }

    /// <summary>Returns the native app-owned WireGuard configuration.</summary>
    public string Render(IReadOnlyList<ApprovedGateway>? gateways=null)
    {
        CheckKey(PrivateKey); CheckKey(PeerKey);
        var pieces=Address.Split('/');
        if(pieces.Length>2||(pieces.Length==2&&pieces[1]!="32")
            || !IPAddress.TryParse(pieces[0],out var parsedAddress)
            || parsedAddress.AddressFamily!=AddressFamily.InterNetwork
            || parsedAddress.ToString()!=pieces[0]
            || IPAddress.IsLoopback(parsedAddress)
            ||parsedAddress.GetAddressBytes()[0]>=224
            ||parsedAddress.GetAddressBytes()[0]==0)
            throw new SafeFailure("Invalid VPN address from service.");
        if(Port<1||Port>65535) throw new SafeFailure("Invalid VPN endpoint port.");
        string endpointHost;
        if(IPAddress.TryParse(Endpoint,out var literalEndpoint))
        {
            // A literal endpoint must also print back exactly as given and must not be loopback,
            // unspecified or multicast.
            if(Endpoint!=literalEndpoint.ToString()
                || IPAddress.IsLoopback(literalEndpoint)
                || literalEndpoint.Equals(IPAddress.Any)
                || literalEndpoint.Equals(IPAddress.IPv6Any)
                || literalEndpoint.IsIPv6Multicast
                || (literalEndpoint.AddressFamily==AddressFamily.InterNetwork
                    && (literalEndpoint.GetAddressBytes()[0]>=224
                    ||literalEndpoint.GetAddressBytes()[0]==0)))
                throw new SafeFailure("Invalid VPN endpoint.");
            // IPv6 hosts are bracketed so the port can be appended, for example
            // "[2001:db8::1]:51820".
            endpointHost=literalEndpoint.AddressFamily==AddressFamily.InterNetworkV6
                ?$"[{literalEndpoint}]":literalEndpoint.ToString();
        }
        else
        {
        if(Endpoint.Length>253
            ||Regex.IsMatch(Endpoint,"^[0-9.]+$")
            ||Endpoint.Split('.').Length<2
            ||Endpoint.Split('.').Any(label=>!Regex.IsMatch(label,
                "^[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?$")))
            throw new SafeFailure("Invalid VPN endpoint.");
            endpointHost=Endpoint;
        }
        if(Relay)
        {
            // Relay mode needs the endpoint to be an IPv4 literal, so a hostname or IPv6 endpoint
            // is refused even if it passed the checks above.
            if(!IPAddress.TryParse(Endpoint,out var relayEndpoint)
                || relayEndpoint.AddressFamily!=AddressFamily.InterNetwork)
                throw new SafeFailure("HTTPS relay needs an IPv4 server address. Use the standard connection.");
        }
        if(Relay)
        {
            // The relay endpoint must equal the approved relay address for this gateway code;
            // otherwise the standard endpoint and port are checked against the approved list
            // instead.
            var approved=ApprovedGateways.ByCode(GatewayCode,gateways)
                ?? throw new SafeFailure("This app does not recognise the assigned server. Please update the app.");
            if(approved.Relay is null)
                throw new SafeFailure("HTTPS relay is not available on your assigned server. Choose Standard (UDP) or Automatic in Settings › Connection method.");
            if(approved.Relay.Address!=Endpoint)
                throw new SafeFailure("The HTTPS relay address is unexpected for the assigned server.");
        }
        else ApprovedGateways.Require(GatewayCode,Endpoint,Port,gateways);
        var peerEndpoint=Relay?$"127.0.0.1:{RelayPolicy.LocalPort}":$"{endpointHost}:{Port}";
        var allowedRoutes=Relay?"0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1":"0.0.0.0/0, ::/0";
        return $"[Interface]\nPrivateKey = {PrivateKey}\nAddress = {parsedAddress}/32\n" +
            "DNS = 1.1.1.1\nMTU = 1280\n\n" +
            $"[Peer]\nPublicKey = {PeerKey}\nEndpoint = {peerEndpoint}\n" +
            $"AllowedIPs = {allowedRoutes}\n" +
            "PersistentKeepalive = 25\n";
    }

    public static void CheckKey(string key)
    {
        try
        {
            var decoded=Convert.FromBase64String(key);
            // A valid key decodes to exactly 32 bytes, is not all zero and round-trips to the same
            // base64 text, so only the canonical 44-character form passes; every format error is
            // reported as SafeFailure.
            if(decoded.Length!=32||decoded.All(b=>b==0)
                ||Convert.ToBase64String(decoded)!=key)throw new FormatException();
        }
        catch(FormatException)
        { throw new SafeFailure("Invalid WireGuard key."); }
    }
}
