/*
 * Deserializes an access grant from snake_case JSON and decides, for a given moment, whether it is
 * in force and how much time it has left.
 */
using System.Text.Json.Serialization;
namespace Zalrevan.Core;
public sealed record Entitlement(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("created_at")] DateTimeOffset? CreatedAt,
    [property: JsonPropertyName("valid_from")] DateTimeOffset ValidFrom,
    [property: JsonPropertyName("valid_until")] DateTimeOffset? ValidUntil)
{
    public bool IsValid(DateTimeOffset now) =>
        Status == "active" && ValidFrom <= now && (ValidUntil is null || ValidUntil > now);
    public string Remaining(DateTimeOffset now)
    {
        if (!IsValid(now)) return "No current access";
        if (ValidUntil is null) return "No scheduled expiry";
        var remaining = ValidUntil.Value - now;
        // Example: 2 days, 3 hours, 5 minutes and 40 seconds left gives "2 days, 3 hours, 5
        // minutes"; whole days are truncated and seconds are dropped.
        return $"{(int)remaining.TotalDays} days, {remaining.Hours} hours, {remaining.Minutes} minutes";
    }
}
