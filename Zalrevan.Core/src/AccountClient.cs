using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
namespace Zalrevan.Core;
/// <summary>
/// Calls to the account service at the HttpClient's BaseAddress, in the shapes that
/// RegistrationWindow is handed. A reply that is not a success becomes SafeFailure with its status;
/// a failure to reach the service stays the exception that it is.
/// </summary>
public sealed class AccountClient(HttpClient http)
{
    public async Task SendSignupCode(string email, bool resend) =>
        (await Checked(await http.PostAsJsonAsync("/api/v1/signup", new { email, resend }))).Dispose();
    public async Task<string> Verify(string email, string code, string password)
    {
        using var reply = await Checked(await http.PostAsJsonAsync("/api/v1/signup/verify", new { email, code, password }));
        return (await reply.Content.ReadFromJsonAsync<ServiceReply>())!.Token!;
    }
    public async Task Revoke(string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, "/api/v1/session");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        (await Checked(await http.SendAsync(request))).Dispose();
    }
    private static async Task<HttpResponseMessage> Checked(HttpResponseMessage reply)
    {
        if (reply.IsSuccessStatusCode) return reply;
        using (reply)
        {
            string? message = null;
            // The service writes {"message"} for display; a body without one gets a plain message.
            try { message = JsonSerializer.Deserialize<ServiceReply>(await reply.Content.ReadAsStringAsync(), JsonSerializerOptions.Web)?.Message; }
            catch (JsonException) { }
            throw new SafeFailure(string.IsNullOrWhiteSpace(message)
                ? "The account service could not complete the request. Please try again." : message,
                (int)reply.StatusCode);
        }
    }
    private sealed record ServiceReply(string? Token, string? Message);
}
