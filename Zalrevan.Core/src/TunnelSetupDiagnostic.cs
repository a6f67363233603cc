/*
 * Encodes setup failures as "FAILED:stage:code" and turns such replies back into user messages
 * ending in a "[VPN:stage:code]" tag. Both directions accept only stages from the fixed list and
 * codes from 0 to 65535. A reply that breaks these rules in Message gets one generic failure text.
 */
namespace Zalrevan.Core;
using System.Linq;
using System.Globalization;

/// <summary>The fixed-format setup diagnostic.</summary>
public static class TunnelSetupDiagnostic
{
    /// <summary>
    /// Stages known to both Reply and Message; "request" and "configuration" have no specific text
    /// and get the default message.
    /// </summary>
    public static readonly string[] Stages=
    {
        "request","lock","component","service-query","storage","other-tunnel","configuration",
         "existing-configuration","write-configuration","install-service","startup-policy",
         "start-service","verify-start","remove-service",
         "remove-configuration","endpoint-route","remove-endpoint-route"
    };

    /// <summary>
    /// Unknown stages become "request" and out-of-range codes become 0, so Reply("lock",5) gives
    /// "FAILED:lock:5" and Reply("x",70000) gives "FAILED:request:0".
    /// </summary>
    public static string Reply(string stage,int code=0)
        => $"FAILED:{(Stages.Contains(stage)?stage:"request")}:{(code is>=0 and<=ushort.MaxValue?code:0)}";

    public static string Message(string? reply)
    {
        var parts=reply?.Split(':');
        // Null, extra colons, an unknown stage, or a signed or oversized code all fall back to the
        // generic text, so "FAILED:lock:-1" is not tagged.
        if(parts is null||parts.Length!=3||parts[0]!="FAILED"
            ||!Stages.Contains(parts[1])||!int.TryParse(parts[2],NumberStyles.None,
                CultureInfo.InvariantCulture,out var code)||code is<0 or>ushort.MaxValue)
        {
            return "VPN setup failed without a valid diagnostic. No connection was confirmed.";
        }
        var detail=parts[1] switch
        {
            "component"=>"Windows could not verify the included VPN component.",
            "storage"=>"The protected VPN storage could not be opened or its permissions were refused.",
            "existing-configuration"=>"A leftover VPN configuration needs review. Use Stop / clean up in Settings; saved sign-in and device keys stay unchanged.",
            "other-tunnel"=>"Another WireGuard adapter is active. Disconnect that VPN before connecting 49.",
            "write-configuration"=>"Windows could not save the protected tunnel configuration.",
            "install-service"=>"The VPN component could not install the Windows tunnel service.",
            "startup-policy"=>"Windows refused the tunnel startup policy. Setup was not completed.",
            "verify-start"=>"The Windows tunnel service did not start successfully.",
            "start-service"=>"The Windows tunnel service did not start successfully.",
            "remove-service"=>"Windows could not remove this app's tunnel service.",
            "remove-configuration"=>"Windows could not remove this app's leftover tunnel configuration.",
            "service-query"=>"Windows tunnel service status could not be read.",
            "endpoint-route"=>"Windows could not prepare the network path to the VPN server.",
            "remove-endpoint-route"=>"Windows could not clean up this VPN's server route.",
            "lock"=>"Another VPN setup action is running, or its lock is inaccessible.",
            _=>"The VPN setup request could not be completed."
        };
        // Keeps the raw stage and code after the text, for example "... [VPN:lock:5]".
        return $"{detail} [VPN:{parts[1]}:{code}]";
    }
}

public enum TunnelState { Disconnected, Starting, Active, Stopping, Unknown }
/// <summary>
/// Always carries the same message; the component's exit code is kept in ExitCode.
/// </summary>
public sealed class NativeComponentFailure(int exitCode):Exception("VPN component failed.")
{ public int ExitCode{get;}=exitCode; }
public enum LocationTap { Unavailable, Busy, SignIn, AlreadyConnected, Recover, Connect, Switch }
