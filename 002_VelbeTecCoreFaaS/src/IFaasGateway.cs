/*
 * The gateway operations the handlers depend on. In FaasGateway, management and fire-and-forget
 * calls throw on failure. The two InvokeAsync overloads return the raw response for the caller to
 * check and dispose. HealthCheckAsync reports reachability as a bool instead of throwing on
 * connection errors.
 */
using System.Net.Http;
using VelbeTec.Core.FaaS.Models;

namespace VelbeTec.Core.FaaS;

public interface IFaasGateway
{
  Task DeployAsync(DeployFunctionRequest request, CancellationToken ct = default);

  Task UpdateAsync(DeployFunctionRequest request, CancellationToken ct = default);

  Task DeleteAsync(string functionName, CancellationToken ct = default);

  Task<IReadOnlyList<FunctionInfo>> ListAsync(CancellationToken ct = default);

  Task<HttpResponseMessage> InvokeAsync(string functionName, HttpContent? body = null, CancellationToken ct = default);

  Task<HttpResponseMessage> InvokeAsync(string functionName, HttpContent? body, IDictionary<string, string> headers, CancellationToken ct = default);

  Task InvokeAsyncFire(string functionName, HttpContent? body = null, CancellationToken ct = default);

  /// <summary>
  /// In FaasGateway, a null since means no lower time bound, and a tail of zero or less means no
  /// line limit.
  /// </summary>
  Task<IReadOnlyList<FunctionLogEntry>> GetLogsAsync(string functionName, DateTimeOffset? since = default, int tail = 0, CancellationToken ct = default);

  Task<bool> HealthCheckAsync(CancellationToken ct = default);
}
