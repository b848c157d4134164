/*
 * Settings bound from the "FaaS" configuration section. GatewayUrl is required, and FunctionPrefix
 * defaults to "/function" for synchronous invocation paths.
 */
namespace VelbeTec.Core.FaaS;

public sealed class FaasOptions
{
  public const string SectionName = "FaaS";

  public required string GatewayUrl { get; set; }
  public string FunctionPrefix { get; set; } = "/function";
  public bool DisplayLogs { get; set; }
  public string? Username { get; set; }
  public string? Password { get; set; }
  public string? TemplatesBaseUrl { get; set; }
}
