/*
 * Wraps the HTTP API of a function gateway. Management calls go to /system/functions, synchronous
 * calls go under the configured function prefix, fire-and-forget calls go to /async-function, logs
 * come from /system/logs and health from /healthz. All paths are relative, so the injected
 * HttpClient needs a base address. Management calls and the fire-and-forget call pass failed
 * responses to EnsureSuccessAsync, which throws FaasException. The synchronous invoke methods
 * return the raw response whatever its status and leave checking and disposal to the caller.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using VelbeTec.Core.FaaS.Models;

namespace VelbeTec.Core.FaaS;

/// <summary>
/// Holds the operation name, HTTP status and raw response body. For example, a failed Deploy with
/// 404 gets the message "FaaS Deploy failed with 404 NotFound: " followed by the body.
/// </summary>
public sealed class FaasException(string operation, HttpStatusCode statusCode, string detail)
  : Exception($"FaaS {operation} failed with {(int)statusCode} {statusCode}: {detail}")
{
  public string Operation { get; } = operation;
  public HttpStatusCode StatusCode { get; } = statusCode;
  public string Detail { get; } = detail;
}

public sealed class FaasGateway : IFaasGateway
{
  /// <summary>
  /// CamelCase applies only to properties without JsonPropertyName. WhenWritingNull leaves unset
  /// optional members, such as Namespace or Limits, out of outgoing bodies.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  private readonly HttpClient _httpClient;
  private readonly string _functionPrefix;

  public FaasGateway(HttpClient httpClient, IOptions<FaasOptions> options)
  {
    _httpClient = httpClient;
    // FunctionPath adds its own slash, so trailing slashes are trimmed here. A prefix of
    // "/function/" with the name "echo" becomes "/function/echo" rather than "/function//echo".
    _functionPrefix = options.Value.FunctionPrefix.TrimEnd('/');
  }

  public async Task DeployAsync(DeployFunctionRequest request, CancellationToken ct = default)
  {
    using var response = await _httpClient.PostAsJsonAsync("/system/functions", request, JsonOptions, ct);
    await EnsureSuccessAsync(response, "Deploy", ct);
  }

  public async Task UpdateAsync(DeployFunctionRequest request, CancellationToken ct = default)
  {
    using var response = await _httpClient.PutAsJsonAsync("/system/functions", request, JsonOptions, ct);
    await EnsureSuccessAsync(response, "Update", ct);
  }

  public async Task DeleteAsync(string functionName, CancellationToken ct = default)
  {
    // HttpClient's Delete shortcuts send no body, but this call carries the function name as JSON,
    // so the message is built by hand.
    using var request = new HttpRequestMessage(HttpMethod.Delete, "/system/functions")
    {
      Content = JsonContent.Create(new DeleteFunctionRequest { FunctionName = functionName }, options: JsonOptions)
    };

    using var response = await _httpClient.SendAsync(request, ct);
    await EnsureSuccessAsync(response, "Delete", ct);
  }

  public async Task<IReadOnlyList<FunctionInfo>> ListAsync(CancellationToken ct = default)
  {
    // GetFromJsonAsync throws HttpRequestException on a non-success status instead of going
    // through EnsureSuccessAsync. A literal JSON null body becomes an empty list.
    return await _httpClient.GetFromJsonAsync<List<FunctionInfo>>("/system/functions", JsonOptions, ct)
           ?? [];
  }

  public async Task<HttpResponseMessage> InvokeAsync(string functionName, HttpContent? body = null, CancellationToken ct = default)
  {
    var request = new HttpRequestMessage(HttpMethod.Post, FunctionPath(_functionPrefix, functionName))
    {
      Content = body
    };
    return await _httpClient.SendAsync(request, ct);
  }

  public async Task<HttpResponseMessage> InvokeAsync(
    string functionName,
    HttpContent? body,
    IDictionary<string, string> headers,
    CancellationToken ct = default)
  {
    var request = new HttpRequestMessage(HttpMethod.Post, FunctionPath(_functionPrefix, functionName))
    {
      Content = body
    };
    // Any header that TryAddWithoutValidation rejects is silently dropped because its result is
    // ignored. Content headers such as Content-Type are rejected on request headers.
    foreach (var (key, value) in headers)
      request.Headers.TryAddWithoutValidation(key, value);

    return await _httpClient.SendAsync(request, ct);
  }

  public async Task InvokeAsyncFire(string functionName, HttpContent? body = null, CancellationToken ct = default)
  {
    // Uses the fixed "/async-function" prefix, not FunctionPrefix. On success nothing from the
    // function is returned.
    var request = new HttpRequestMessage(HttpMethod.Post, FunctionPath("/async-function", functionName))
    {
      Content = body
    };
    using var response = await _httpClient.SendAsync(request, ct);
    await EnsureSuccessAsync(response, "InvokeAsync", ct);
  }

  public async Task<IReadOnlyList<FunctionLogEntry>> GetLogsAsync(
    string functionName,
    DateTimeOffset? since = null,
    int tail = 0,
    CancellationToken ct = default)
  {
    // The name is always sent. Since is added only when given, as a UTC round-trip ("o")
    // timestamp, and tail only when positive. For example, name "echo" with tail 10 gives
    // "/system/logs?name=echo&tail=10".
    var query = $"/system/logs?name={Uri.EscapeDataString(functionName)}";
    if (since is not null)
      query += $"&since={Uri.EscapeDataString(since.Value.UtcDateTime.ToString("o"))}";
    if (tail > 0)
      query += $"&tail={tail}";

    // ResponseHeadersRead lets the body be streamed instead of buffered whole. The response stays
    // alive through the using scope until the loop below finishes.
    using var response = await _httpClient.GetAsync(query, HttpCompletionOption.ResponseHeadersRead, ct);
    await EnsureSuccessAsync(response, "GetLogs", ct);

    await using var stream = await response.Content.ReadAsStreamAsync(ct);
    using var reader = new StreamReader(stream);
    var entries = new List<FunctionLogEntry>();
    
    // The body is read as newline-delimited JSON, one entry per line. Blank lines and lines
    // holding JSON null are skipped. A malformed line throws JsonException and drops every entry
    // read so far.
    while (true)
    {
      var line = await reader.ReadLineAsync(ct);
      if (line is null) break;
      if (string.IsNullOrWhiteSpace(line)) continue;

      var entry = JsonSerializer.Deserialize<FunctionLogEntry>(line, JsonOptions);
      if (entry is not null)
        entries.Add(entry);
    }

    return entries;
  }

  public async Task<bool> HealthCheckAsync(CancellationToken ct = default)
  {
    try
    {
      // Only HttpRequestException maps to false. Cancellation and HttpClient timeouts surface as
      // TaskCanceledException and propagate.
      using var response = await _httpClient.GetAsync("/healthz", ct);
      return response.IsSuccessStatusCode;
    }
    catch (HttpRequestException)
    {
      return false;
    }
  }

  private static string FunctionPath(string prefix, string functionName)
  {
    // EscapeDataString leaves dots unescaped, so "." or ".." would form a dot segment that URI
    // resolution collapses, targeting the prefix itself or its parent.
    if (functionName is "." or "..")
      throw new ArgumentException("Invalid function name.", nameof(functionName));
    return $"{prefix}/{Uri.EscapeDataString(functionName)}";
  }

  private static async Task EnsureSuccessAsync(HttpResponseMessage response, string operation, CancellationToken ct)
  {
    if (!response.IsSuccessStatusCode)
    {
      // The body is read only on failure, so the exception can carry the gateway's message.
      var detail = await response.Content.ReadAsStringAsync(ct);
      throw new FaasException(operation, response.StatusCode, detail);
    }
  }
}
