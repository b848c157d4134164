/*
 * Deserializes the request body as a DeployFunctionRequest, forwards it to the gateway's deploy
 * call, and answers 200 with the service name. A literal JSON null body gets 400. Malformed JSON,
 * or a body missing Service or Image, throws JsonException instead.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using VelbeTec.Core.FaaS.Models;

namespace VelbeTec.Core.FaaS.Handlers;

public class DeployFunctionHandler(IFaasGateway gateway)
{
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    WriteIndented = true,
  };

  public async Task<(int StatusCode, string Body)> Handle(HttpRequest request)
  {
    // These options are case-sensitive, so client property names must match the JsonPropertyName
    // values exactly.
    var deployRequest = await JsonSerializer.DeserializeAsync<DeployFunctionRequest>(request.Body, JsonOptions);
    if (deployRequest is null)
      return (400, JsonSerializer.Serialize(new { error = "Invalid request body." }, JsonOptions));

    await gateway.DeployAsync(deployRequest, request.HttpContext.RequestAborted);

    return (200, JsonSerializer.Serialize(new { status = "deployed", service = deployRequest.Service }, JsonOptions));
  }
}
