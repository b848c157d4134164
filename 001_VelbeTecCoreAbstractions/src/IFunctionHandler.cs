using System.Threading.Tasks;

namespace VelbeTec.Core.Abstractions;

/// <summary>
/// Represents a function that can handle HTTP requests.
/// </summary>
public interface IFunctionHandler
{
    /// <summary>
    /// Handles an HTTP request asynchronously.
    /// </summary>
    /// <param name="request">The incoming request.</param>
    /// <returns>A tuple containing the HTTP status code and response body.</returns>
    Task<(int statusCode, string responseBody)> Handle(FunctionRequest request);
}
