/*
 * Reads the game id header and deserializes request bodies. Each body reader returns a (value,
 * error) tuple instead of throwing on bad input. All three body readers follow the same steps:
 * they refuse a declared oversized length, do a capped read, and then handle a blank body. They
 * differ only in what a blank body means: it is invalid for ReadBodyAsync, gives (null, null) for
 * ReadOptionalBodyAsync, and is invalid for ReadBodyAsJsonElementAsync.
 */
using System.Text.Json;
using VelbeTec.Core.Abstractions;

namespace VelbeTec.Internal.FaaS.Shared;

public static class RequestReader
{
    /// <summary>
    /// Returns null for a missing, empty or whitespace-only header. Any other value is returned
    /// untrimmed.
    /// </summary>
    public static string? GetGameId(FunctionRequest request)
    {
        var header = request.GetHeader(Constants.Headers.GameId);
        if (!string.IsNullOrWhiteSpace(header))
        {
            return header;
        }

        return null;
    }

    public static async Task<(T? Body, string? Error)> ReadBodyAsync<T>(FunctionRequest request)
        where T : class
    {
        // Only JsonException is turned into an error tuple, so failures while reading the stream
        // still propagate to the caller.
        try
        {
            // The declared length is checked before any read, so an oversized Content-Length is
            // refused without buffering it; a body without one is read only up to the limit.
            if (request.ContentLength > Constants.Limits.MaxRequestBodySize)
            {
                return (null, "Request body exceeds maximum size");
            }

            var json = await ReadCappedAsync(request.Body);
            if (json == null)
            {
                return (null, "Request body exceeds maximum size");
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return (null, "Invalid JSON body");
            }

            var body = JsonSerializer.Deserialize<T>(json, SharedJsonOptions.Default);
            // A body that is the JSON literal null deserializes to null and is reported as
            // invalid.
            if (body == null)
            {
                return (null, "Invalid JSON body");
            }

            return (body, null);
        }
        catch (JsonException)
        {
            return (null, "Invalid JSON body");
        }
    }

    public static async Task<(T? Body, string? Error)> ReadOptionalBodyAsync<T>(FunctionRequest request)
        where T : class
    {
        try
        {
            if (request.ContentLength > Constants.Limits.MaxRequestBodySize)
            {
                return (null, "Request body exceeds maximum size");
            }

            var json = await ReadCappedAsync(request.Body);
            if (json == null)
            {
                return (null, "Request body exceeds maximum size");
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                // An empty body is not an error here: the caller gets both values null and must
                // treat that as "no body".
                return (null, null);
            }

            var body = JsonSerializer.Deserialize<T>(json, SharedJsonOptions.Default);
            if (body == null)
            {
                return (null, "Invalid JSON body");
            }

            return (body, null);
        }
        catch (JsonException)
        {
            return (null, "Invalid JSON body");
        }
    }

    public static async Task<(JsonElement Body, string? Error)> ReadBodyAsJsonElementAsync(FunctionRequest request)
    {
        try
        {
            if (request.ContentLength > Constants.Limits.MaxRequestBodySize)
            {
                return (default, "Request body exceeds maximum size");
            }

            var json = await ReadCappedAsync(request.Body);
            if (json == null)
            {
                return (default, "Request body exceeds maximum size");
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return (default, "Invalid JSON body");
            }

            // A body of literal null is not rejected here. It yields an element whose ValueKind is
            // Null.
            var body = JsonSerializer.Deserialize<JsonElement>(json);
            return (body, null);
        }
        catch (JsonException)
        {
            return (default, "Invalid JSON body");
        }
    }

    /// <summary>
    /// Reads at most one byte past the limit, so a body sent without a declared length gives null
    /// once it is too large, without buffering all of it.
    /// </summary>
    private static async Task<string?> ReadCappedAsync(Stream body)
    {
        // The buffer is one byte larger than the limit so that an oversized body can be told apart
        // from one of exactly the maximum size.
        var buffer = new byte[Constants.Limits.MaxRequestBodySize + 1];
        // With throwOnEndOfStream false, a shorter body simply returns fewer bytes. For example, a
        // 500-byte body gives 500, while a 2 MiB body stops at 1048577 bytes and leads to null.
        var length = await body.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false);
        if (length > Constants.Limits.MaxRequestBodySize)
        {
            return null;
        }

        // StreamReader decodes the bytes as UTF-8 by default and skips a byte order mark if there
        // is one.
        using var reader = new StreamReader(new MemoryStream(buffer, 0, length));
        return await reader.ReadToEndAsync();
    }
}
