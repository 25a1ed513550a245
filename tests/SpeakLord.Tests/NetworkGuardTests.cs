/*
 * Checks which URLs NetworkGuard counts as this PC, and that its HTTP handler blocks remote hosts
 * only while offline mode is on. The handler wraps an inner handler that answers 200 to every
 * request, so no request leaves the process.
 */
using System.Net;
using SpeakLord.Infrastructure;

namespace SpeakLord.Tests;

public class NetworkGuardTests
{
    [Theory]
    [InlineData(null, false)]
    [InlineData("  ", false)]
    [InlineData("kein url", false)]
    [InlineData("https://api.openai.com/v1", false)]
    [InlineData("http://127.0.0.1:47810/v1", true)]
    [InlineData("http://localhost:8080", true)]
    [InlineData("http://[::1]:9/v1", true)]
    public void IsLocal_accepts_only_this_pc(string? url, bool expected)
        => Assert.Equal(expected, NetworkGuard.IsLocal(url));

    [Fact]
    public async Task Offline_mode_blocks_remote_hosts_and_lets_loopback_through()
    {
        var offline = true;
        // Configure takes a function that is read again on each request, so changing offline below
        // changes the result of the next call.
        NetworkGuard.Configure(() => offline);
        try
        {
            using var client = new HttpClient(NetworkGuard.CreateHandler(() => new Answer()));
            await Assert.ThrowsAsync<NetworkBlockedException>(() => client.GetAsync("https://api.openai.com/v1/models"));
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("http://127.0.0.1:9/health")).StatusCode);
            offline = false;
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("https://api.openai.com/v1/models")).StatusCode);
        }
        finally
        {
            // Puts the process-wide setting back to online so it does not carry into other tests.
            NetworkGuard.Configure(() => false);
        }
    }

    private sealed class Answer : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
    }
}
