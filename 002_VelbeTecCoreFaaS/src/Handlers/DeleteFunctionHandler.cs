/*
 * Reads the whole request body as a plain-text function name, trims it, and asks the gateway to
 * delete that function. It returns a status code and an indented camelCase JSON body for the
 * caller to write. An empty or blank body gets 400 without a gateway call, and gateway failures
 * surface as FaasException.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace VelbeTec.Core.FaaS.Handlers;

public class DeleteFunctionHandler(IFaasGateway gateway)
{
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    WriteIndented = true,
  };

  public async Task<(int StatusCode, string Body)> Handle(HttpRequest request)
  {
    using var reader = new StreamReader(request.Body);
    var functionName = (await reader.ReadToEndAsync()).Trim();

    if (string.IsNullOrWhiteSpace(functionName))
      return (400, JsonSerializer.Serialize(new { error = "Function name is required." }, JsonOptions));

    await gateway.DeleteAsync(functionName, request.HttpContext.RequestAborted);

    return (200, JsonSerializer.Serialize(new { status = "deleted", functionName }, JsonOptions));
  }
}
