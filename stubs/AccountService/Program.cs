// Stand-in for the account service, which can't be had here: not the real service. It keeps
// accounts, sign-up codes and sessions in memory, and "mails" each code by writing it to its
// console, since there is no mail server. Start it with --urls, e.g. http://127.0.0.1:5080.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Zalrevan.Core;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var accounts = new ConcurrentDictionary<string, string>();
var codes = new ConcurrentDictionary<string, (string Code, DateTimeOffset Expires)>();
var sessions = new ConcurrentDictionary<string, string>();

// An address that already has an account gets the same reply and no code, so the reply does not
// tell who has an account.
app.MapPost("/api/v1/signup", (SignupRequest request) =>
{
    string email;
    try { email = RegistrationPolicy.Email(request.Email ?? ""); }
    catch (SafeFailure failure) { return Results.BadRequest(new { message = failure.Message }); }
    var key = SavedState.AccountKey(email);
    if (!accounts.ContainsKey(key))
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        codes[key] = (code, DateTimeOffset.UtcNow.AddMinutes(30));
        Console.WriteLine($"Sign-up code for {email}: {code}");
    }
    return Results.Accepted();
});
app.MapPost("/api/v1/signup/verify", (VerifyRequest request) =>
{
    var key = SavedState.AccountKey(request.Email ?? "");
    if (!codes.TryGetValue(key, out var sent) || sent.Expires <= DateTimeOffset.UtcNow || sent.Code != request.Code)
        return Results.BadRequest(new { message = "That code is wrong or has expired. Check the newest email or send a new code." });
    if (!SignupCodePolicy.PasswordLongEnough(request.Password ?? ""))
        return Results.BadRequest(new { message = $"Choose a password of at least {SignupCodePolicy.MinimumPasswordLength} characters." });
    accounts[key] = request.Email!.Trim();
    codes.TryRemove(key, out _);
    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    sessions[token] = key;
    return Results.Ok(new { token });
});
app.MapDelete("/api/v1/session", (HttpRequest request) =>
{
    var header = request.Headers.Authorization.ToString();
    if (header.StartsWith("Bearer ", StringComparison.Ordinal)) sessions.TryRemove(header["Bearer ".Length..], out _);
    return Results.NoContent();
});
app.Run();

record SignupRequest(string? Email);
record VerifyRequest(string? Email, string? Code, string? Password);
