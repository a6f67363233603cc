/*
 * Picks a server by exact gateway code, or the only server when no code is given; otherwise null.
 */
namespace Zalrevan.Core;

public static class ServerAssignment
{
    public static Server? Find(IReadOnlyList<Server>? servers, string? gatewayCode) =>
        servers is null
            ? null
            : !string.IsNullOrEmpty(gatewayCode)
                ? servers.FirstOrDefault(server => server.Code == gatewayCode)
                : servers.Count == 1 ? servers[0] : null;
}
