/*
 * Tests the shared function library without a running host. ConfigService is exercised through a
 * real MongoClient against a MongoStub server on a free port, RequestReader is fed bodies built by
 * the Request helper, and ErrorResponseFactory's status and body pairs are compared directly.
 */
using System.Text;
using MongoDB.Driver;
using VelbeTec.Core.Abstractions;
using VelbeTec.Internal.FaaS.Shared;
using VelbeTec.Internal.FaaS.Shared.Models;
using VelbeTec.Stubs.Mongo;

namespace VelbeTec.FaaS.Tests;

public class SharedLibraryTests
{
    private static FunctionRequest Request(string body, long? contentLength = null, string? gameId = null)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        // contentLength defaults to the body's byte count, and the header lookup answers only
        // X-Game-Id, with null for any other name.
        return new FunctionRequest(new MemoryStream(bytes), contentLength ?? bytes.Length, name => name == "X-Game-Id" ? gameId! : null!);
    }

    [Fact]
    public async Task ConfigService_upserts_and_keeps_fields_across_partial_sets()
    {
        // Port 0 lets the stub pick a free port, which server.Port then reports to the connection
        // string.
        await using var server = MongoStub.Start(0);
        var client = new MongoClient($"mongodb://127.0.0.1:{server.Port}/?serverSelectionTimeoutMS=5000");
        var database = client.GetDatabase("velbetec");

        await ConfigService.SetConfigAsync(database, "g1", new() { ["eosClientId"] = "abc", ["eosClientSecret"] = "s" });
        // A later set changes only the keys it lists: eosClientId survives, and a null value is
        // stored as BSON null rather than removing the field.
        await ConfigService.SetConfigAsync(database, "g1", new() { ["eosDeploymentId"] = "d1", ["eosClientSecret"] = null });
        await ConfigService.SetConfigAsync(database, "g2", new() { ["eosClientId"] = "other" });

        var config = await ConfigService.GetConfigAsync(database, "g1");
        // Every game's config document has the fixed _id "main", so the separate g2 result shows
        // games are kept apart by the game id argument, not by _id.
        Assert.Equal("main", config!["_id"].AsString);
        Assert.Equal("abc", config["eosClientId"].AsString);
        Assert.Equal("d1", config["eosDeploymentId"].AsString);
        Assert.True(config["eosClientSecret"].IsBsonNull);
        Assert.Equal("other", (await ConfigService.GetConfigAsync(database, "g2"))!["eosClientId"].AsString);
        Assert.Null(await ConfigService.GetConfigAsync(database, "never-written"));
    }

    [Fact]
    public async Task RequestReader_reports_each_bad_body()
    {
        // The declared length is over the limit while the body is only "{}", so the declared size
        // alone rejects it.
        Assert.Equal("Request body exceeds maximum size",
            (await RequestReader.ReadBodyAsync<ConfigSetRequest>(Request("{}", Constants.Limits.MaxRequestBodySize + 1))).Error);
        // Without a declared length, as in a chunked upload, the body itself is held to the limit.
        var unsized = new FunctionRequest(new MemoryStream(Encoding.UTF8.GetBytes("{}".PadRight(Constants.Limits.MaxRequestBodySize + 1))), null, _ => null!);
        Assert.Equal("Request body exceeds maximum size", (await RequestReader.ReadBodyAsync<ConfigSetRequest>(unsized)).Error);
        // Whitespace, a JSON null and malformed JSON all return the same invalid-body error.
        Assert.Equal(Constants.ErrorMessages.InvalidJsonBody, (await RequestReader.ReadBodyAsync<ConfigSetRequest>(Request("  "))).Error);
        Assert.Equal(Constants.ErrorMessages.InvalidJsonBody, (await RequestReader.ReadBodyAsync<ConfigSetRequest>(Request("null"))).Error);
        Assert.Equal(Constants.ErrorMessages.InvalidJsonBody, (await RequestReader.ReadBodyAsync<ConfigSetRequest>(Request("{bad"))).Error);
        Assert.Equal("abc", (await RequestReader.ReadBodyAsync<ConfigSetRequest>(Request("{\"EosClientId\":\"abc\"}"))).Body!.EosClientId);

        // An empty body is allowed for the optional reader and yields (null, null), but an
        // explicit "null" is still an error.
        Assert.Equal((null, null), await RequestReader.ReadOptionalBodyAsync<ConfigSetRequest>(Request("")));
        Assert.Equal(Constants.ErrorMessages.InvalidJsonBody, (await RequestReader.ReadOptionalBodyAsync<ConfigSetRequest>(Request("null"))).Error);
        Assert.Equal(Constants.ErrorMessages.InvalidJsonBody, (await RequestReader.ReadBodyAsJsonElementAsync(Request("[1,"))).Error);

        // A whitespace-only X-Game-Id header counts as no game id.
        Assert.Null(RequestReader.GetGameId(Request("", gameId: "  ")));
        Assert.Equal("g1", RequestReader.GetGameId(Request("", gameId: "g1")));
    }

    [Fact]
    public void ErrorResponseFactory_pairs_statuses_with_error_bodies()
    {
        // Each helper returns a status code paired with a JSON body of the form {"error":
        // message}.
        Assert.Equal((400, "{\"error\":\"bad\"}"), ErrorResponseFactory.BadRequest("bad"));
        Assert.Equal(404, ErrorResponseFactory.NotFound(Constants.ErrorMessages.EntityNotFound).StatusCode);
        Assert.Equal(401, ErrorResponseFactory.Unauthorized("no").StatusCode);
        Assert.Equal(403, ErrorResponseFactory.Forbidden("no").StatusCode);
        Assert.Equal((500, ErrorResponseFactory.Create(Constants.ErrorMessages.InternalServerError)), ErrorResponseFactory.InternalError());
    }
}
