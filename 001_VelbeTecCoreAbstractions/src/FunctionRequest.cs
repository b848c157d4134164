using System;
using System.IO;

namespace VelbeTec.Core.Abstractions;

/// <summary>
/// Represents an HTTP request passed to function handlers.
/// </summary>
/// <param name="body">The request body stream.</param>
/// <param name="contentLength">The content length of the request body, or null if not specified.</param>
/// <param name="headerAccessor">Function to get headers by name.</param>
public sealed class FunctionRequest(Stream body, long? contentLength, Func<string, string> headerAccessor)
{
    /// <summary>
    /// Header lookup is delegated to the supplied function, so null handling and name
    /// case-sensitivity follow whatever the host passes in.
    /// </summary>
    private readonly Func<string, string> _headerAccessor = headerAccessor;
    
    /// <summary>
    /// Gets the request body stream.
    /// </summary>
    public Stream Body { get; } = body;
    
    /// <summary>
    /// Gets the content length of the request body, if specified.
    /// </summary>
    public long? ContentLength { get; } = contentLength;

    /// <summary>
    /// Gets a header value by name.
    /// </summary>
    /// <param name="name">The header name to retrieve.</param>
    /// <returns>The header value, or null if not found.</returns>
    public string GetHeader(string name) => _headerAccessor(name);
}
