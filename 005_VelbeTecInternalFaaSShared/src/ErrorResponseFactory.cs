/*
 * Builds JSON error bodies of the form {"error": message} and pairs each one with an HTTP status
 * code in a tuple.
 */
using System.Text.Json;

namespace VelbeTec.Internal.FaaS.Shared;

public static class ErrorResponseFactory
{
    public static string Create(string message)
    {
        // Because of the WhenWritingNull option, a null message is left out and the body becomes
        // "{}".
        return JsonSerializer.Serialize(new { error = message }, SharedJsonOptions.Default);
    }

    public static (int StatusCode, string Body) BadRequest(string message) => (400, Create(message));
    public static (int StatusCode, string Body) NotFound(string message) => (404, Create(message));
    public static (int StatusCode, string Body) Unauthorized(string message) => (401, Create(message));
    public static (int StatusCode, string Body) Forbidden(string message) => (403, Create(message));
    /// <summary>
    /// Always uses a fixed message, so exception details never reach the response.
    /// </summary>
    public static (int StatusCode, string Body) InternalError() => (500, Create("Internal server error"));
}
