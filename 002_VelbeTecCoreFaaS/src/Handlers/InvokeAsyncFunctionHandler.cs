/*
 * Reads the target from the "name" query parameter, buffers the request body and passes it to the
 * gateway's fire-and-forget invoke. It replies 202 with the function name. A missing or blank name
 * gets 400 before the body is read.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace VelbeTec.Core.FaaS.Handlers;

public class InvokeAsyncFunctionHandler(IFaasGateway gateway)
{
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    WriteIndented = true,
  };

  public async Task<(int StatusCode, string Body)> Handle(HttpRequest request)
  {
    var functionName = request.Query["name"].ToString();
    if (string.IsNullOrWhiteSpace(functionName))
      return (400, JsonSerializer.Serialize(new { error = "Query parameter 'name' is required." }, JsonOptions));

    // A request stream does not know its length, so it is buffered before the check.
    var payload = new MemoryStream();
    await request.Body.CopyToAsync(payload, request.HttpContext.RequestAborted);
    // Rewinding is needed because StreamContent reads from the current position, which is at the
    // end after the copy.
    payload.Position = 0;
    // A zero-length body becomes null content, so the POST goes out with no body rather than an
    // empty one.
    var content = payload.Length > 0 ? new StreamContent(payload) : null;
    await gateway.InvokeAsyncFire(functionName, content, request.HttpContext.RequestAborted);

    return (202, JsonSerializer.Serialize(new { status = "accepted", functionName }, JsonOptions));
  }
}
