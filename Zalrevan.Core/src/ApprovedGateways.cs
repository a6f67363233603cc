namespace Zalrevan.Core;
/// <summary>
/// The HTTPS relay of an approved gateway; Address is the IPv4 address that Render expects.
/// </summary>
public sealed record ApprovedRelay(string Address);
/// <summary>
/// A gateway this build trusts; Relay is null where that gateway offers no HTTPS relay.
/// </summary>
public sealed record ApprovedGateway(string Code, string Endpoint, int Port, ApprovedRelay? Relay);
public static class ApprovedGateways
{
    /// <summary>
    /// The list this build ships, used wherever a null list is passed. A placeholder for the real
    /// list: one gateway on documentation addresses (RFC 5737).
    /// </summary>
    public static readonly IReadOnlyList<ApprovedGateway> Shipped =
    [
        new("placeholder-1", "198.51.100.10", 51820, new ApprovedRelay("203.0.113.10"))
    ];
    public static ApprovedGateway? ByCode(string code, IReadOnlyList<ApprovedGateway>? gateways) =>
        (gateways ?? Shipped).FirstOrDefault(gateway => gateway.Code == code);
    /// <summary>
    /// Throws unless the gateway with that code is approved with exactly that endpoint and port.
    /// </summary>
    public static void Require(string code, string endpoint, int port, IReadOnlyList<ApprovedGateway>? gateways)
    {
        var approved = Known(code, gateways);
        if (approved.Endpoint != endpoint || approved.Port != port)
            throw new SafeFailure("The server address is unexpected for the assigned server.");
    }
    /// <summary>
    /// The port checked is the public UDP port when the service sent one, as From takes it.
    /// </summary>
    public static void Check(Provision provision, IReadOnlyList<ApprovedGateway>? gateways) =>
        Require(provision.GatewayCode, provision.GatewayEndpoint,
            provision.GatewayPublicUdpPort ?? provision.GatewayListenPort, gateways);
    public static ApprovedRelay RelayOf(Provision provision, IReadOnlyList<ApprovedGateway>? gateways) =>
        Known(provision.GatewayCode, gateways).Relay ??
        throw new SafeFailure("HTTPS relay is not available on your assigned server. Choose Standard (UDP) or Automatic in Settings › Connection method.");
    private static ApprovedGateway Known(string code, IReadOnlyList<ApprovedGateway>? gateways) =>
        ByCode(code, gateways) ??
        throw new SafeFailure("This app does not recognise the assigned server. Please update the app.");
}
