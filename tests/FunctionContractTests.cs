/*
 * Tests the contract between a function host and the code it loads. The host test builds a server
 * from this test assembly's path, then checks that EchoHandler answers POST / and that the startup
 * marked DefaultFunctionStartup, not OtherStartup, supplies both the Greeting service and the
 * /health route. A theory runs one set of naming expectations against two FunctionNaming types,
 * passed in as delegates through BothNamings, so the two must agree case by case. A last test
 * checks which spellings InternalFunctions recognises.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using VelbeTec.Core.Abstractions;
using VelbeTec.FaaS.Naming;
using CoreNaming = VelbeTec.Core.Abstractions.FunctionNaming;
using NamingRules = VelbeTec.FaaS.Naming.FunctionNaming;

namespace VelbeTec.FaaS.Tests;

/// <summary>
/// ChosenStartup registers the only Greeting in these tests, so seeing "hello" in the echo shows
/// that startup's services reached the handler.
/// </summary>
public sealed record Greeting(string Text);

/// <summary>The function FunctionHost finds in this assembly: it echoes a header and the body.</summary>
public class EchoHandler(Greeting greeting) : IFunctionHandler
{
    public async Task<(int statusCode, string responseBody)> Handle(FunctionRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var body = await reader.ReadToEndAsync();
        // The anonymous type's member names become the JSON keys as written (Text, body,
        // ContentLength, player), and the host test reads them back with exactly this casing.
        return (201, JsonSerializer.Serialize(new { greeting.Text, body, request.ContentLength, player = request.GetHeader("X-Player") }));
    }
}

/// <summary>
/// Both startups here map /health, so the "chosen" reply is what shows this marked one was picked.
/// </summary>
[DefaultFunctionStartup]
public class ChosenStartup : IFunctionStartup
{
    public void ConfigureServices(IServiceCollection services) => services.AddSingleton(new Greeting("hello"));
    public void MapRoutes(IEndpointRouteBuilder app) => app.MapGet("/health", () => "chosen");
}

public class OtherStartup : IFunctionStartup
{
    public void MapRoutes(IEndpointRouteBuilder app) => app.MapGet("/health", () => "other");
}

public class FunctionContractTests
{
    [Fact]
    public async Task FunctionHost_serves_the_handler_and_the_default_startup()
    {
        // Port 0 lets the OS pick a free port, and after StartAsync app.Urls reports the address
        // actually bound, which the client then uses.
        await using var app = VelbeTec.Examples.FunctionHost.FunctionHost.Build(
            typeof(EchoHandler).Assembly.Location, ["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        using var request = new HttpRequestMessage(HttpMethod.Post, "/") { Content = new StringContent("ping") };
        request.Headers.Add("X-Player", "p-1");
        using var reply = await http.SendAsync(request);
        Assert.Equal(201, (int)reply.StatusCode);
        var json = await reply.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("hello", json.GetProperty("Text").GetString());
        Assert.Equal("ping", json.GetProperty("body").GetString());
        // "ping" is four UTF-8 bytes, so the handler sees a ContentLength of 4.
        Assert.Equal(4, json.GetProperty("ContentLength").GetInt64());
        Assert.Equal("p-1", json.GetProperty("player").GetString());
        Assert.Equal("chosen", await http.GetStringAsync("/health"));
    }

    /// <summary>
    /// Each row supplies validate, toKebab and toPascal from the same naming type, so one theory
    /// covers both implementations.
    /// </summary>
    public static TheoryData<Func<string, string?>, Func<string, string>, Func<string, string>> BothNamings => new()
    {
        { CoreNaming.ValidateName, CoreNaming.ToKebabCase, CoreNaming.ToPascalCase },
        { NamingRules.ValidateName, NamingRules.ToKebabCase, NamingRules.ToPascalCase },
    };

    [Theory]
    [MemberData(nameof(BothNamings))]
    public void FunctionNaming_validates_and_converts(Func<string, string?> validate, Func<string, string> toKebab, Func<string, string> toPascal)
    {
        Assert.Null(validate("PlayerProfile"));
        Assert.Equal("Function name is empty.", validate(" "));
        Assert.Contains("must start with an uppercase letter", validate("playerProfile"));
        // "P" plus 31 letters is a 32-character name that does start with an uppercase letter, yet
        // it gets the same message, so that message covers a length rule too.
        Assert.Contains("must start with an uppercase letter", validate("P" + new string('a', 31)));

        // An uppercase run splits before its last capital when a lowercase letter follows
        // ("HTTPServer" becomes "http-server"), digits stay with the word before them, and an
        // all-capital name stays one word.
        Assert.Equal("http-server", toKebab("HTTPServer"));
        Assert.Equal("api2-call", toKebab("Api2Call"));
        Assert.Equal("abc", toKebab("ABC"));
        Assert.Equal("data-get-all", toKebab("DataGetAll"));
        Assert.Throws<ArgumentException>(() => toKebab("not-pascal"));

        Assert.Equal("HttpServer", toPascal("http-server"));
        // A segment that starts with a digit is appended as written, so "api-2x" becomes "Api2x"
        // with no capital added.
        Assert.Equal("Api2x", toPascal("api-2x"));
        Assert.Throws<ArgumentException>(() => toPascal("-leading"));
        Assert.Throws<ArgumentException>(() => toPascal("double--hyphen"));
        Assert.Throws<ArgumentException>(() => toPascal("Upper-case"));
    }

    [Fact]
    public void InternalFunctions_match_kebab_and_pascal_forms_only()
    {
        // Names match in either Pascal or kebab form; Contains also accepts an uppercase kebab
        // spelling, while an underscore form and the empty string match nothing.
        Assert.True(InternalFunctions.IsInternalName("FunctionDeploy"));
        Assert.True(InternalFunctions.IsInternalName("auth-eos"));
        Assert.True(InternalFunctions.Contains("FUNCTION-JOB-STATUS"));
        Assert.False(InternalFunctions.IsInternalName("PlayerProfile"));
        Assert.False(InternalFunctions.IsInternalName("auth_eos"));
        Assert.False(InternalFunctions.IsInternalName(""));
    }
}
