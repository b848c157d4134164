using System.Text.Json;
using VelbeTec.Core.Abstractions;

namespace Function.Player;

/// <summary>
/// The function's entry point: the runtime creates it once and calls Handle for every request.
/// </summary>
public class PlayerHandler : IFunctionHandler
{
    public async Task<(int statusCode, string responseBody)> Handle(FunctionRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var body = await reader.ReadToEndAsync();
        return (200, JsonSerializer.Serialize(new { function = nameof(PlayerHandler), received = body }));
    }
}
