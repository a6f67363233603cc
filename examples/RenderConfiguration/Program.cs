// Prints this device's WireGuard configuration from the provision JSON that the service sends:
// RenderConfiguration PROVISION.json PRIVATE_KEY [relay]
using System.Text.Json;
using Zalrevan.Core;

try
{
    LocalIdentity identity = new()
    {
        PrivateKey = args[1],
        Provision = JsonSerializer.Deserialize<Provision>(File.ReadAllText(args[0]))
    };
    Console.Write(TunnelConfiguration.From(identity, args.Length > 2 && args[2] == "relay").Render());
    return 0;
}
catch (SafeFailure failure)
{
    Console.WriteLine(failure.Message);
    return 1;
}
