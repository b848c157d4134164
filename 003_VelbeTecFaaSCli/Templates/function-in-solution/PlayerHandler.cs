using System.Text.Json;
using SOLUTION_NAMESPACE.Shared.Contracts;
using SOLUTION_NAMESPACE.Shared.Entities;
using VelbeTec.Core.Abstractions;

namespace Function.Player;

/// <summary>
/// The function's entry point: the runtime creates it once and calls Handle for every request.
/// Its types come from the solution's Shared projects.
/// </summary>
public class PlayerHandler : IFunctionHandler
{
    public async Task<(int statusCode, string responseBody)> Handle(FunctionRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var profile = new PlayerProfile { Id = request.GetHeader("X-Player-Id") ?? string.Empty };
        var reply = new FunctionReply(nameof(PlayerHandler), await reader.ReadToEndAsync());
        return (200, JsonSerializer.Serialize(new { reply, profile }));
    }
}
