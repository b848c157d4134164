/*
 * Deserializes the body as a DeployFunctionRequest and sends it to the gateway's update call,
 * which uses PUT, then answers 200 with the service name. A literal JSON null body gets 400, and
 * malformed JSON or missing required members throws.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using VelbeTec.Core.FaaS.Models;

namespace VelbeTec.Core.FaaS.Handlers;

public class UpdateFunctionHandler(IFaasGateway gateway)
{
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    WriteIndented = true,
  };

  public async Task<(int StatusCode, string Body)> Handle(HttpRequest request)
  {
    // Property matching is case-sensitive under these options, so names must match the attributes
    // exactly.
    var deployRequest = await JsonSerializer.DeserializeAsync<DeployFunctionRequest>(request.Body, JsonOptions);
    if (deployRequest is null)
      return (400, JsonSerializer.Serialize(new { error = "Invalid request body." }, JsonOptions));

    await gateway.UpdateAsync(deployRequest, request.HttpContext.RequestAborted);

    return (200, JsonSerializer.Serialize(new { status = "updated", service = deployRequest.Service }, JsonOptions));
  }
}
