/*
 * Rules for a six-digit signup code and password form, and which statuses mean falling back to a
 * link.
 */
namespace Zalrevan.Core;
public static class SignupCodePolicy
{
    public const int CodeLength = 6;
    public const int MinimumPasswordLength = 12;
    public static readonly TimeSpan ResendCooldown = TimeSpan.FromMinutes(1);
    public static string Normalize(string? value) =>
        new string((value ?? "").Where(char.IsAsciiDigit).Take(CodeLength).ToArray());
    public static bool IsComplete(string code) =>
        code.Length == CodeLength && code.All(char.IsAsciiDigit);
    public static bool PasswordLongEnough(string password) => password.Length >= MinimumPasswordLength;
    public static bool CanSubmit(string code, string password) =>
        IsComplete(code) && PasswordLongEnough(password);
    public static bool ShouldFallBackToLink(int status) =>
        status is 404 or 503;
}
