/*
 * Records that map snake_case JSON fields onto a customer device, a server listing and a device
 * provisioning result, the last carrying the gateway address, ports and public key a WireGuard
 * tunnel needs.
 */
using System.Text.Json.Serialization;
namespace Zalrevan.Core;
public sealed record CustomerDevice(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("wireguard_public_key")] string WireguardPublicKey);
public sealed record Server(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("availability")] string Availability);
public sealed record Provision(
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("desired_present")] bool DesiredPresent,
    [property: JsonPropertyName("vpn_address")] string VpnAddress,
    [property: JsonPropertyName("gateway_endpoint")] string GatewayEndpoint,
    [property: JsonPropertyName("gateway_listen_port")] int GatewayListenPort,
    [property: JsonPropertyName("gateway_wireguard_public_key")] string GatewayWireguardPublicKey,
    [property: JsonPropertyName("gateway_code")] string GatewayCode,
    [property: JsonPropertyName("gateway_public_udp_port")] int? GatewayPublicUdpPort = null,
    [property: JsonPropertyName("gateway_relay_host")] string? GatewayRelayHost = null,
    [property: JsonPropertyName("gateway_relay_address")] string? GatewayRelayAddress = null);
