// Stand-in for the VelbeTec gateway: a plain in-memory replacement for the game server's backend
// functions (POST /<route> of Constants.Routes) and for the OpenFaaS-style gateway that FaasGateway
// calls (/system/..., /function/..., /async-function/...). It keeps one table of functions for
// both, builds nothing and runs no function: a deploy records the function, its job ends after two
// polls, and an invoke answers with the body it got. Errors are {"error": "..."} on the backend
// routes and plain text on the gateway routes.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelbeTec.Core.FaaS.Models;
using VelbeTec.FaaS.Naming;
using VelbeTec.Internal.FaaS.Shared;
using Routes = VelbeTec.Internal.FaaS.Shared.Constants.Routes;
using Messages = VelbeTec.Internal.FaaS.Shared.Constants.ErrorMessages;

namespace VelbeTec.Stubs.Gateway;

public static class GatewayStub
{
  private sealed class Function
  {
    public required string Name { get; init; }
    public required string Image { get; set; }
    public string? Namespace { get; set; }
    public long InvocationCount { get; set; }
    public Dictionary<string, string>? Labels { get; set; }
    public Dictionary<string, string>? Annotations { get; set; }
    public List<(DateTimeOffset At, string Text)> Logs { get; } = [];

    /// <summary>
    /// Replicas and AvailableReplicas are fixed at 1 here, whereas an OpenFaaS gateway reports the
    /// function's actual replica counts.
    /// </summary>
    public FunctionInfo ToInfo() => new()
    {
      Name = Name, Image = Image, Namespace = Namespace, Replicas = 1, AvailableReplicas = 1,
      InvocationCount = InvocationCount, Labels = Labels, Annotations = Annotations,
    };
  }

  private sealed record ApiKey(string KeyId, string? Name, string CreatedAt, string Key, string GameId);

  private sealed class Job
  {
    public required string Service { get; init; }
    public required string Image { get; init; }
    public int Polls { get; set; }
  }

  private sealed class State
  {
    public readonly Dictionary<string, Function> Functions = new(StringComparer.Ordinal);
    public readonly Dictionary<string, Job> Jobs = new();
    public readonly Dictionary<string, (string GameId, bool FromApiKey)> Tokens = new();
    public readonly List<ApiKey> ApiKeys = [];
    public readonly Dictionary<string, JsonObject> Config = new();
    public readonly Dictionary<string, Dictionary<string, Dictionary<string, JsonNode?>>> Entities = new();
  }

  private sealed class BadRequest(int status, string message) : Exception(message)
  {
    public int Status { get; } = status;
  }

  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

  public static WebApplication Build(string[] args)
  {
    var builder = WebApplication.CreateSlimBuilder(args);
    builder.Logging.ClearProviders();
    // Archives travel base64 inside JSON, so bodies of a published function exceed the default limit.
    builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 512 * 1024 * 1024);
    var app = builder.Build();
    // One lock for all routes: the stand-in serves a person or a test, not a load.
    var state = new State();

    // Refused requests answer as the backend does ({"error"}) or as the gateway does (plain text).
    app.Use(async (ctx, next) =>
    {
      try
      {
        await next();
      }
      catch (Exception ex) when (ex is BadRequest or JsonException or FormatException or InvalidOperationException)
      {
        var status = ex is BadRequest b ? b.Status : 400;
        var message = ex is BadRequest ? ex.Message : Messages.InvalidJsonBody;
        if (ctx.Request.Path.StartsWithSegments("/system") || ctx.Request.Path.StartsWithSegments("/function")
            || ctx.Request.Path.StartsWithSegments("/async-function"))
          await Results.Text(message, statusCode: status).ExecuteAsync(ctx);
        else
          await Results.Content(ErrorResponseFactory.Create(message), "application/json", statusCode: status).ExecuteAsync(ctx);
      }
    });

    MapBackendRoutes(app, state);
    MapGatewayRoutes(app, state);
    return app;
  }

  private static void MapBackendRoutes(WebApplication app, State state)
  {
    app.MapPost(Routes.AuthDebug, (HttpRequest req) =>
    {
      var gameId = GameId(req);
      lock (state) return Results.Json(new { accessToken = IssueToken(state, gameId, fromApiKey: false) });
    });

    app.MapPost(Routes.AuthApikey, async (HttpRequest req) =>
    {
      var gameId = GameId(req);
      var apiKey = (await Body(req))["apiKey"]?.GetValue<string>();
      lock (state)
      {
        if (!state.ApiKeys.Any(k => k.GameId == gameId && k.Key == apiKey))
          throw new BadRequest(401, Messages.InvalidApiKey);
        return Results.Json(new { accessToken = IssueToken(state, gameId, fromApiKey: true) });
      }
    });

    app.MapPost(Routes.ApikeyProvision, async (HttpRequest req) =>
    {
      var gameId = Authorize(state, req, apiKeyOnly: false);
      var name = (await Body(req))["name"]?.GetValue<string>();
      lock (state)
      {
        if (name != null && state.ApiKeys.Any(k => k.GameId == gameId && k.Name == name))
          throw new BadRequest(409, $"API key '{name}' already exists");
        var key = new ApiKey(Guid.NewGuid().ToString("N")[..12], name, DateTimeOffset.UtcNow.ToString("o"),
          "vk_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)), gameId);
        state.ApiKeys.Add(key);
        return Results.Json(new { apiKey = key.Key, keyId = key.KeyId, name = key.Name, createdAt = key.CreatedAt });
      }
    });

    app.MapPost(Routes.ApikeyList, (HttpRequest req) =>
    {
      var gameId = Authorize(state, req, apiKeyOnly: false);
      lock (state)
        return Results.Json(new
        {
          items = state.ApiKeys.Where(k => k.GameId == gameId).Select(k => new { keyId = k.KeyId, name = k.Name, createdAt = k.CreatedAt }),
        });
    });

    app.MapPost(Routes.ApikeyRevoke, async (HttpRequest req) =>
    {
      var gameId = Authorize(state, req, apiKeyOnly: false);
      var keyId = Required(await Body(req), "keyId");
      lock (state)
      {
        if (state.ApiKeys.RemoveAll(k => k.GameId == gameId && k.KeyId == keyId) == 0)
          throw new BadRequest(404, $"API key '{keyId}' not found");
        return Results.Json(new { status = "revoked", keyId });
      }
    });

    app.MapPost(Routes.ConfigSet, async (HttpRequest req) =>
    {
      var gameId = GameId(req);
      var fields = await Body(req);
      if (fields.Count == 0) throw new BadRequest(400, Messages.ConfigNoFieldsProvided);
      lock (state)
      {
        var config = state.Config.TryGetValue(gameId, out var c) ? c : state.Config[gameId] = [];
        foreach (var (key, value) in fields) config[key] = value?.DeepClone();
        return Results.Json(new { status = "updated" });
      }
    });

    app.MapPost(Routes.DataUpsert, async (HttpRequest req) =>
    {
      var gameId = GameId(req);
      var body = await Body(req);
      var entity = Required(body, "entity");
      var id = Required(body, "id");
      lock (state)
      {
        var collections = state.Entities.TryGetValue(gameId, out var e) ? e : state.Entities[gameId] = [];
        var collection = collections.TryGetValue(entity, out var c) ? c : collections[entity] = [];
        collection[id] = body.DeepClone();
        return Results.Json(new { entity, id });
      }
    });

    app.MapPost(Routes.MaintenanceListEntities, (HttpRequest req) =>
    {
      var gameId = Authorize(state, req, apiKeyOnly: true);
      lock (state)
        return Results.Json(new { entities = state.Entities.GetValueOrDefault(gameId)?.Keys.Order().ToArray() ?? [] });
    });

    app.MapPost(Routes.MaintenanceDropEntity, async (HttpRequest req) =>
    {
      var gameId = Authorize(state, req, apiKeyOnly: true);
      var entity = Required(await Body(req), "entity");
      lock (state)
      {
        if (state.Entities.GetValueOrDefault(gameId)?.Remove(entity) != true)
          throw new BadRequest(404, Messages.EntityNotFound);
        return Results.Json(new { status = "dropped", entity });
      }
    });

    app.MapPost(Routes.MaintenanceDropAllEntities, (HttpRequest req) =>
    {
      var gameId = Authorize(state, req, apiKeyOnly: true);
      lock (state)
      {
        var dropped = state.Entities.Remove(gameId, out var collections) ? collections.Count : 0;
        return Results.Json(new { droppedCount = dropped });
      }
    });

    app.MapPost(Routes.FunctionList, () =>
    {
      lock (state) return Results.Json(state.Functions.Values.Select(f => f.ToInfo()).ToList(), Json);
    });

    app.MapPost(Routes.FunctionDeploy, async (HttpRequest req) =>
    {
      var body = await Body(req);
      var name = Required(body, "pascalName");
      if (FunctionNaming.ValidateName(name) is { } invalid) throw new BadRequest(400, invalid);
      var files = ArchiveFileCount(body["zip"]);
      lock (state)
      {
        if (state.Functions.ContainsKey(name)) throw new BadRequest(409, $"Function '{name}' already exists");
        var function = state.Functions[name] = new Function
        {
          Name = name, Image = ImageOf(name, body["tag"]), Namespace = body["ns"]?.GetValue<string>(),
        };
        return Results.Json(new { jobId = StartJob(state, function, "Deployed", files) });
      }
    });

    app.MapPost(Routes.FunctionUpdate, async (HttpRequest req) =>
    {
      var body = await Body(req);
      var name = Required(body, "service");
      var files = ArchiveFileCount(body["upload"]);
      lock (state)
      {
        var function = state.Functions.GetValueOrDefault(name) ?? throw new BadRequest(404, $"Function '{name}' not found");
        function.Image = ImageOf(name, body["tag"]);
        function.Namespace = body["namespace"]?.GetValue<string>() ?? function.Namespace;
        return Results.Json(new { jobId = StartJob(state, function, "Updated", files) });
      }
    });

    app.MapPost(Routes.FunctionJobStatus, async (HttpRequest req) =>
    {
      var jobId = Required(await Body(req), "jobId");
      lock (state)
      {
        var job = state.Jobs.GetValueOrDefault(jobId) ?? throw new BadRequest(404, $"Job '{jobId}' not found");
        // queued, then running, then succeeded: enough for a client to show each stage once.
        var (status, stage) = job.Polls++ switch
        {
          0 => ("queued", "Queued, waiting for builder…"),
          1 => ("running", $"Building image {job.Image}…"),
          _ => ("succeeded", "Done"),
        };
        return Results.Json(new { jobId, status, stage, service = job.Service, image = job.Image });
      }
    });

    app.MapPost(Routes.FunctionDelete, async (HttpRequest req) =>
    {
      var name = Required(await Body(req), "name");
      lock (state)
      {
        if (!state.Functions.Remove(name)) throw new BadRequest(404, $"Function '{name}' not found");
        return Results.Json(new { status = "deleted", name });
      }
    });

    app.MapPost(Routes.FunctionLogs, async (HttpRequest req) =>
    {
      var body = await Body(req);
      var name = Required(body, "name");
      var tail = body["tail"]?.GetValue<int>() ?? 100;
      var since = body["since"] is { } s ? DateTimeOffset.FromUnixTimeSeconds(s.GetValue<long>()) : DateTimeOffset.MinValue;
      lock (state)
      {
        var function = state.Functions.GetValueOrDefault(name) ?? throw new BadRequest(404, $"Function '{name}' not found");
        return Results.Json(function.Logs.Where(l => l.At >= since).TakeLast(tail).Select(l => new { timestamp = l.At, text = l.Text }));
      }
    });
  }

  private static void MapGatewayRoutes(WebApplication app, State state)
  {
    app.MapGet("/healthz", () => Results.Text("OK"));

    app.MapGet("/system/functions", () =>
    {
      lock (state) return Results.Json(state.Functions.Values.Select(f => f.ToInfo()).ToList(), Json);
    });

    app.MapPost("/system/functions", async (HttpRequest req) =>
    {
      var request = await req.ReadFromJsonAsync<DeployFunctionRequest>(Json) ?? throw new BadRequest(400, "Invalid request body");
      lock (state)
      {
        if (state.Functions.ContainsKey(request.Service)) throw new BadRequest(409, $"function {request.Service} already exists");
        var function = state.Functions[request.Service] = new Function { Name = request.Service, Image = request.Image };
        Apply(function, request, "Deployed");
        return Results.Accepted();
      }
    });

    app.MapPut("/system/functions", async (HttpRequest req) =>
    {
      var request = await req.ReadFromJsonAsync<DeployFunctionRequest>(Json) ?? throw new BadRequest(400, "Invalid request body");
      lock (state)
      {
        var function = state.Functions.GetValueOrDefault(request.Service) ?? throw new BadRequest(404, $"function {request.Service} not found");
        Apply(function, request, "Updated");
        return Results.Accepted();
      }
    });

    app.MapDelete("/system/functions", async (HttpRequest req) =>
    {
      var request = await req.ReadFromJsonAsync<DeleteFunctionRequest>(Json);
      lock (state)
      {
        if (string.IsNullOrEmpty(request?.FunctionName)) throw new BadRequest(400, "functionName is required");
        if (!state.Functions.Remove(request.FunctionName)) throw new BadRequest(404, $"function {request.FunctionName} not found");
        return Results.Accepted();
      }
    });

    // An OpenFaaS gateway forwards the request to the function and returns the function's reply.
    // This route runs nothing: it only counts the call and echoes the request body back with the
    // same content type.
    app.MapPost("/function/{name}", async (string name, HttpRequest req) =>
    {
      using var reader = new StreamReader(req.Body);
      var body = await reader.ReadToEndAsync();
      lock (state) Invoke(state, name);
      return Results.Text(body, req.ContentType);
    });

    // An OpenFaaS gateway queues the request so that the function runs later. Here the call is
    // only counted and nothing ever runs.
    app.MapPost("/async-function/{name}", (string name) =>
    {
      lock (state) Invoke(state, name);
      return Results.Accepted();
    });

    app.MapGet("/system/logs", (string name, DateTimeOffset? since, int? tail) =>
    {
      lock (state)
      {
        var function = state.Functions.GetValueOrDefault(name) ?? throw new BadRequest(404, $"function {name} not found");
        var lines = function.Logs.Where(l => since == null || l.At >= since).ToList();
        if (tail > 0) lines = lines.TakeLast(tail.Value).ToList();
        // One JSON object per line, as the gateway streams its logs.
        var ndjson = string.Join("\n", lines.Select(l => JsonSerializer.Serialize(
          new FunctionLogEntry { Timestamp = l.At, Name = name, Instance = name + "-0", Text = l.Text }))) + "\n";
        return Results.Text(ndjson, "application/x-ndjson");
      }
    });
  }

  private static void Apply(Function function, DeployFunctionRequest request, string verb)
  {
    function.Image = request.Image;
    function.Namespace = request.Namespace;
    function.Labels = request.Labels;
    function.Annotations = request.Annotations;
    function.Logs.Add((DateTimeOffset.UtcNow, $"info: VelbeTec.Gateway[0] {verb} {function.Name} with image {request.Image}"));
  }

  private static void Invoke(State state, string name)
  {
    var function = state.Functions.GetValueOrDefault(name) ?? throw new BadRequest(404, $"function {name} not found");
    function.InvocationCount++;
  }

  private static string StartJob(State state, Function function, string verb, int files)
  {
    var now = DateTimeOffset.UtcNow;
    function.Logs.Add((now, $"info: VelbeTec.Builder[0] Building image {function.Image} from {files} file(s)"));
    function.Logs.Add((now, $"info: VelbeTec.Gateway[0] {verb} {function.Name} with image {function.Image}"));
    var jobId = Guid.NewGuid().ToString("N");
    state.Jobs[jobId] = new Job { Service = function.Name, Image = function.Image };
    return jobId;
  }

  private static string ImageOf(string name, JsonNode? tag) =>
    $"{FunctionNaming.ToKebabCase(name)}:{tag?.GetValue<string>() ?? "latest"}";

  /// <summary>
  /// The number of files in a base64 zip archive; anything that is no zip is a 400.
  /// </summary>
  private static int ArchiveFileCount(JsonNode? base64)
  {
    try
    {
      using var stream = new MemoryStream(Convert.FromBase64String(base64?.GetValue<string>() ?? string.Empty));
      using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
      return zip.Entries.Count;
    }
    catch (Exception ex) when (ex is FormatException or InvalidDataException or InvalidOperationException)
    {
      throw new BadRequest(400, "The function archive is not a zip file");
    }
  }

  private static string GameId(HttpRequest req) =>
    RequestHeader(req, Constants.Headers.GameId) ?? throw new BadRequest(400, Messages.GameIdHeaderRequired);

  private static string? RequestHeader(HttpRequest req, string name) =>
    req.Headers.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v) ? v.ToString() : null;

  private static string IssueToken(State state, string gameId, bool fromApiKey)
  {
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    state.Tokens[token] = (gameId, fromApiKey);
    return token;
  }

  /// <summary>
  /// The X-Game-Id of a request whose bearer token was issued for that game (and, where
  /// apiKeyOnly, by auth-apikey); otherwise a 401.
  /// </summary>
  private static string Authorize(State state, HttpRequest req, bool apiKeyOnly)
  {
    var gameId = GameId(req);
    var header = RequestHeader(req, "Authorization") ?? string.Empty;
    var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : string.Empty;
    lock (state)
    {
      if (!state.Tokens.TryGetValue(token, out var issued) || issued.GameId != gameId || (apiKeyOnly && !issued.FromApiKey))
        throw new BadRequest(401, "Unauthorized");
    }
    return gameId;
  }

  private static async Task<JsonObject> Body(HttpRequest req)
  {
    using var reader = new StreamReader(req.Body);
    var text = await reader.ReadToEndAsync();
    return string.IsNullOrWhiteSpace(text)
      ? []
      : JsonNode.Parse(text) as JsonObject ?? throw new BadRequest(400, Messages.InvalidJsonBody);
  }

  private static string Required(JsonObject body, string field) =>
    body[field] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s)
      ? s
      : throw new BadRequest(400, Messages.FieldRequired(field));
}
