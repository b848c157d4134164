/*
 * Fetches every function from the gateway and returns them with status 200 as indented JSON.
 * FunctionInfo's JsonPropertyName attributes set the output names.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace VelbeTec.Core.FaaS.Handlers;

public class ListFunctionsHandler(IFaasGateway gateway)
{
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    WriteIndented = true,
  };

  public async Task<(int StatusCode, string Body)> Handle(HttpRequest request)
  {
    var functions = await gateway.ListAsync(request.HttpContext.RequestAborted);

    return (200, JsonSerializer.Serialize(functions, JsonOptions));
  }
}
