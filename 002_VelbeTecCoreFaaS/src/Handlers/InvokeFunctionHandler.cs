/*
 * Proxies a synchronous call. The name comes from the query, the buffered body is forwarded, and
 * the function's status code and body text come back unchanged. A missing or blank name gets 400
 * before the body is read. An empty body is forwarded as no content.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace VelbeTec.Core.FaaS.Handlers;

public class InvokeFunctionHandler(IFaasGateway gateway)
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
    // Rewinds after the copy so StreamContent sends the payload from its start.
    payload.Position = 0;
    var content = payload.Length > 0 ? new StreamContent(payload) : null;
    using var response = await gateway.InvokeAsync(functionName, content, request.HttpContext.RequestAborted);
    // The body is read before the response is disposed at method exit. Error statuses pass through
    // as returned values instead of throwing.
    var body = await response.Content.ReadAsStringAsync(request.HttpContext.RequestAborted);

    return ((int)response.StatusCode, body);
  }
}
