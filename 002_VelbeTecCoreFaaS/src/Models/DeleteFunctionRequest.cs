/*
 * JSON body of the gateway's DELETE /system/functions call, naming one function.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Core.FaaS.Models;

public sealed class DeleteFunctionRequest
{
  [JsonPropertyName("functionName")] public required string FunctionName { get; init; }
}
