using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using VelbeTec.Core.Abstractions;

namespace Function.Player;

/// <summary>
/// Optional hooks the runtime calls: services before the app is built, routes after.
/// </summary>
[DefaultFunctionStartup]
public class Startup : IFunctionStartup
{
    public void ConfigureServices(IServiceCollection services) => services.AddSingleton(TimeProvider.System);

    public void MapRoutes(IEndpointRouteBuilder app) =>
        app.MapGet("/health", (TimeProvider clock) => Results.Ok(new { status = "ok", at = clock.GetUtcNow() }));
}
