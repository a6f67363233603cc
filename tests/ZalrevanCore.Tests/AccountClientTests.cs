using System.Net;
using Zalrevan.Core;

public class AccountClientTests
{
    /// <summary>
    /// Answers every request with the same status and body, and records each one as "METHOD path
    /// authorization body".
    /// </summary>
    private sealed class Service(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public List<string> Seen { get; } = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var content = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            // TrimEnd drops the trailing space when there is no body, so the DELETE entry ends at
            // the token. An empty authorization leaves two spaces in the POST entries.
            Seen.Add($"{request.Method} {request.RequestUri!.AbsolutePath} {request.Headers.Authorization} {content}".TrimEnd());
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    private static AccountClient Client(Service service) =>
        new(new HttpClient(service) { BaseAddress = new Uri("http://service.test/") });

    [Fact]
    public async Task CallsFollowTheProtocolAndVerifyReturnsTheToken()
    {
        // One OK reply with a token serves all three calls, and only Verify reads it.
        var service = new Service(HttpStatusCode.OK, """{"token":"tok-1"}""");
        var client = Client(service);
        await client.SendSignupCode("ann@example.com", true);
        Assert.Equal("tok-1", await client.Verify("ann@example.com", "123456", "long-password-1"));
        await client.Revoke("tok-1");
        Assert.Equal(
        [
            """POST /api/v1/signup  {"email":"ann@example.com","resend":true}""",
            """POST /api/v1/signup/verify  {"email":"ann@example.com","code":"123456","password":"long-password-1"}""",
            "DELETE /api/v1/session Bearer tok-1"
        ], service.Seen);
    }

    [Fact]
    public async Task FailureRepliesBecomeSafeFailureWithTheirStatus()
    {
        var refused = await Assert.ThrowsAsync<SafeFailure>(() =>
            Client(new Service(HttpStatusCode.BadRequest, """{"message":"That code is wrong."}""")).Verify("a@example.com", "000000", "long-password-1"));
        Assert.Equal(("That code is wrong.", 400), (refused.Message, refused.Status));
        // A 503 with an empty body must still yield a message that is not blank.
        var silent = await Assert.ThrowsAsync<SafeFailure>(() =>
            Client(new Service(HttpStatusCode.ServiceUnavailable, "")).SendSignupCode("a@example.com", false));
        Assert.Equal(503, silent.Status);
        Assert.False(string.IsNullOrWhiteSpace(silent.Message));
    }
}
