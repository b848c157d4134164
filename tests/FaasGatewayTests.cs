/*
 * Tests the FaaS gateway client and the example host's HTTP handlers, first against the gateway
 * stub shared by the whole class and then against a canned HTTP handler. The stub keeps its
 * functions between tests of this class, so each test deploys names of its own. The canned handler
 * returns one fixed body and records the last request, so paths, headers and reply parsing can be
 * checked without a server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using VelbeTec.Core.FaaS;
using VelbeTec.Core.FaaS.Models;

namespace VelbeTec.FaaS.Tests;

public class FaasGatewayTests(Gateway gateway) : IClassFixture<Gateway>
{
    /// <summary>
    /// GatewayUrl is not a real address here; requests reach their target through the HttpClient's
    /// BaseAddress.
    /// </summary>
    private static FaasGateway Client(HttpClient http) => new(http, Options.Create(new FaasOptions { GatewayUrl = "unused" }));

    /// <summary>Answers every request with one canned reply and keeps the request it got.</summary>
    private sealed class Canned(string body) : HttpMessageHandler
    {
        internal HttpRequestMessage? Last;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Last = request;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
        }
    }

    [Fact]
    public async Task Handlers_hosted_by_the_example_drive_the_gateway()
    {
        // The example host runs on a free port and forwards to the fixture's stub through the
        // FaaS:GatewayUrl setting.
        await using var app = VelbeTec.Examples.FaaS.FaasExample.Build(["--urls", "http://127.0.0.1:0", "--FaaS:GatewayUrl=" + gateway.Url]);
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("/functions", new { service = "echo", image = "echo:1" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("/functions", new { service = "calc", image = "calc:1" })).StatusCode);
        // Deploying a name that already exists gives 409, while PUT updates it in place.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync("/functions", new { service = "calc", image = "calc:1" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.PutAsJsonAsync("/functions", new { service = "calc", image = "calc:2" })).StatusCode);

        var invoked = await http.PostAsync("/invoke?name=echo", new StringContent("hello"));
        Assert.Equal("hello", await invoked.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("/invoke?name=echo", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync("/invoke-async?name=echo", new StringContent("x"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/invoke", null)).StatusCode);

        using var delete = new HttpRequestMessage(HttpMethod.Delete, "/functions") { Content = new StringContent("calc") };
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(delete)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.DeleteAsync("/functions")).StatusCode);

        var list = await http.GetFromJsonAsync<List<FunctionInfo>>("/functions");
        // calc was deleted, so only echo remains. Its count of 3 is the two /invoke calls plus the
        // /invoke-async call.
        var echo = Assert.Single(list!, f => f.Name is "echo" or "calc");
        Assert.Equal(3, echo.InvocationCount);
    }

    [Fact]
    public async Task FaasGateway_against_the_stand_in_reports_logs_health_and_errors()
    {
        using var http = new HttpClient { BaseAddress = new Uri(gateway.Url) };
        var client = Client(http);
        await client.DeployAsync(new DeployFunctionRequest { Service = "logged", Image = "logged:1" });
        await client.UpdateAsync(new DeployFunctionRequest { Service = "logged", Image = "logged:2" });

        // tail: 1 keeps only the newest line, which names image logged:2 and so comes from the
        // update. A since time a minute ahead yields nothing.
        var logs = await client.GetLogsAsync("logged", DateTimeOffset.UtcNow.AddMinutes(-1), tail: 1);
        Assert.Equal("logged", Assert.Single(logs).Name);
        Assert.Contains("logged:2", logs[0].Text);
        Assert.Empty(await client.GetLogsAsync("logged", DateTimeOffset.UtcNow.AddMinutes(1)));

        // A second deploy of the same name surfaces as a FaasException carrying the operation, the
        // HTTP status and the gateway's message text.
        var ex = await Assert.ThrowsAsync<FaasException>(() => client.DeployAsync(new DeployFunctionRequest { Service = "logged", Image = "x:1" }));
        Assert.Equal("Deploy", ex.Operation);
        Assert.Equal(HttpStatusCode.Conflict, ex.StatusCode);
        Assert.Equal("function logged already exists", ex.Detail);

        Assert.True(await client.HealthCheckAsync());
        using var closed = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9") };
        // An unreachable gateway makes HealthCheckAsync return false instead of throwing.
        Assert.False(await Client(closed).HealthCheckAsync());
    }

    [Fact]
    public async Task FaasGateway_escapes_names_and_parses_replies()
    {
        var canned = new Canned("null");
        var client = Client(new HttpClient(canned) { BaseAddress = new Uri("http://gateway.test") });
        // A JSON null body lists as an empty list, not as null or an error.
        Assert.Empty(await client.ListAsync());

        using var _ = await client.InvokeAsync("a/b c", null, new Dictionary<string, string> { ["X-Trace"] = "1" });
        // The name is sent as one escaped path segment, so its slash and space become %2F and %20,
        // and extra headers are passed through.
        Assert.Equal("/function/a%2Fb%20c", canned.Last!.RequestUri!.AbsolutePath);
        Assert.Equal("1", canned.Last.Headers.GetValues("X-Trace").Single());
        // The names "." and ".." throw ArgumentException for both the waiting call and the
        // fire-and-forget call.
        await Assert.ThrowsAsync<ArgumentException>(() => client.InvokeAsync(".."));
        await Assert.ThrowsAsync<ArgumentException>(() => client.InvokeAsyncFire("."));

        var line = JsonSerializer.Serialize(new { timestamp = DateTimeOffset.UnixEpoch, name = "f", text = "hi" });
        // Log replies are newline-delimited JSON. Empty and whitespace-only lines are skipped,
        // which leaves the two entries.
        var logs = await Client(new HttpClient(new Canned($"\n{line}\n   \n{line}\n")) { BaseAddress = new Uri("http://gateway.test") }).GetLogsAsync("f");
        Assert.Equal(["hi", "hi"], logs.Select(l => l.Text));
    }
}
