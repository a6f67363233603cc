/*
 * Normalizes and validates an email address for registration, returning the trimmed form or
 * throwing SafeFailure with a message for the user.
 */
using System.Net.Mail;
namespace Zalrevan.Core;
public static class RegistrationPolicy
{
    public static string Email(string value)
    {
        var normalized = value.Trim();
        if (normalized.Length is > 254 or 0 ||
            normalized.Contains('\r') ||
            normalized.Contains('\n') ||
            !MailAddress.TryCreate(normalized, out var mail) ||
            !string.Equals(mail.Address, normalized, StringComparison.OrdinalIgnoreCase) ||
            !mail.Host.Contains('.'))
        {
            throw new SafeFailure("Enter a valid email address.");
        }
        return normalized;
    }
}
