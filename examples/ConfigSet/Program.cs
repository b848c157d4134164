// A config-set function's work done with VelbeTec.Internal.FaaS.Shared:
//   dotnet run --project examples/ConfigSet -- <gameId> '{"eosClientId":"abc"}'
// The MongoDB connection string is the setting VELBETEC_MONGODB (default mongodb://127.0.0.1:27017).
using System.Text;
using MongoDB.Bson;
using MongoDB.Driver;
using VelbeTec.Core.Abstractions;
using VelbeTec.Internal.FaaS.Shared;
using VelbeTec.Internal.FaaS.Shared.Models;

// A missing argument becomes an empty string rather than an index error.
var gameId = args.ElementAtOrDefault(0) ?? string.Empty;
var body = Encoding.UTF8.GetBytes(args.ElementAtOrDefault(1) ?? string.Empty);
// The header lookup answers only the game-id header and returns null for every other name.
var request = new FunctionRequest(new MemoryStream(body), body.Length,
    name => name == Constants.Headers.GameId ? gameId : null!);

var (status, reply) = await HandleAsync(request);
Console.WriteLine($"{status} {reply}");
return status == 200 ? 0 : 1;

static async Task<(int StatusCode, string Body)> HandleAsync(FunctionRequest request)
{
    var gameId = RequestReader.GetGameId(request);
    if (gameId == null) return ErrorResponseFactory.BadRequest(Constants.ErrorMessages.GameIdHeaderRequired);

    var (config, error) = await RequestReader.ReadBodyAsync<ConfigSetRequest>(request);
    if (config == null) return ErrorResponseFactory.BadRequest(error ?? Constants.ErrorMessages.InvalidJsonBody);

    // Only the fields the body sets are collected. A request that sets none of the three is
    // refused before any database connection is made.
    var fields = new Dictionary<string, string?>();
    if (config.EosClientId != null) fields["eosClientId"] = config.EosClientId;
    if (config.EosClientSecret != null) fields["eosClientSecret"] = config.EosClientSecret;
    if (config.EosDeploymentId != null) fields["eosDeploymentId"] = config.EosDeploymentId;
    if (fields.Count == 0) return ErrorResponseFactory.BadRequest(Constants.ErrorMessages.ConfigNoFieldsProvided);

    // The connection string comes from VELBETEC_MONGODB on each call, and the database name is
    // fixed as velbetec.
    var client = new MongoClient(Environment.GetEnvironmentVariable("VELBETEC_MONGODB") ?? "mongodb://127.0.0.1:27017");
    var database = client.GetDatabase("velbetec");
    await ConfigService.SetConfigAsync(database, gameId, fields);
    // The config is read back after the write, and the driver's ToJson text of it becomes the
    // reply, or "null" when nothing is found.
    var stored = await ConfigService.GetConfigAsync(database, gameId);
    return (200, stored?.ToJson() ?? "null");
}
