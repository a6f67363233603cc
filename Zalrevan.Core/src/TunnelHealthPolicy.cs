/*
 * Turns raw tunnel signals (service state, statistics freshness, handshake time and in-tunnel
 * reply results) into a single TunnelHealth verdict. It also parses a one-line "key number"
 * statistics output into a handshake time.
 */
namespace Zalrevan.Core;
using System.Globalization;

public enum TunnelHealth { Down, Waiting, RecentHandshake, Stalled, Unknown, RecentTunnelReply, NoTunnelReply }

/// <summary>Interprets parsed WireGuard statistics.</summary>
public static class TunnelHealthPolicy
{
    public const int NoReplyChecks = 3;

    public static TunnelHealth Evaluate(TunnelState state,long activeForMs,
        bool statisticsAvailable,long sampleAgeMs,long handshakeEpochSeconds,
        DateTimeOffset now,bool tunnelReplyAvailable=false,long tunnelReplyAgeMs=-1,
        int tunnelReplyFailures=0)
    {
        if(state==TunnelState.Disconnected)return TunnelHealth.Down;
        if(state!=TunnelState.Active)return TunnelHealth.Unknown;
        // Statistics count as fresh only when available and sampled within the last 15 seconds.
        var fresh=statisticsAvailable && sampleAgeMs is >=0 and <=15_000;
        var age=now.ToUnixTimeSeconds()-handshakeEpochSeconds;
        // A fresh sample with a handshake 60 seconds old gives RecentHandshake; up to 5 seconds in
        // the future is tolerated for clock skew.
        if(fresh && handshakeEpochSeconds>0 && age is>=-5 and <=180)
            return TunnelHealth.RecentHandshake;
        if(tunnelReplyAvailable && tunnelReplyAgeMs is >=0 and <=15_000)
            return TunnelHealth.RecentTunnelReply;
        // With stale statistics, a missing reply is reported only after 3 failures and 30 seconds
        // active; otherwise health is Unknown.
        if(!fresh)return tunnelReplyFailures>=NoReplyChecks
            && activeForMs>=30_000
            ?TunnelHealth.NoTunnelReply:TunnelHealth.Unknown;
        // A handshake time of 0 passes this check, so a tunnel that has never shaken hands is
        // Waiting for its first 20 seconds and Stalled after that.
        if(handshakeEpochSeconds<0 || age<-5)return TunnelHealth.Unknown;
        if(activeForMs<0)return TunnelHealth.Stalled;
        return activeForMs<20_000
            ?TunnelHealth.Waiting:TunnelHealth.Stalled;
    }

    public static bool TryParseSinglePeer(string output,out long epochSeconds)
    {
        epochSeconds=0;
        if(output.Length>256)return false;
        var rows=output.Split('\n',StringSplitOptions.RemoveEmptyEntries |
            StringSplitOptions.TrimEntries);
        if(rows.Length!=1)return false;
        var fields=rows[0].Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries);
        if(fields.Length!=2)return false;
        try{TunnelConfiguration.CheckKey(fields[0]);}catch(SafeFailure){return false;}
        // NumberStyles.None refuses signs and spaces, so a line "key 0" succeeds with 0 while "key
        // -1" fails.
        return long.TryParse(fields[1],NumberStyles.None,
            CultureInfo.InvariantCulture,out epochSeconds) && epochSeconds>=0;
    }
}
