using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Routing;

namespace VelbeTec.Core.Abstractions;

/// <summary>
/// Optional mixin interface that exposes two well-known hooks for function DI/host customization.
/// Implementing this interface is optional; functions with no startup logic can
/// omit it and never have the hooks invoked.
/// </summary>
public interface IFunctionStartup
{
    /// <summary>
    /// Optional hook to register services in the DI container.
    /// Called during startup before the host is built.
    /// </summary>
    /// <param name="services">The service collection to configure.</param>
    void ConfigureServices(IServiceCollection services) {}

    /// <summary>
    /// Optional hook to map additional routes on the application.
    /// Called after the host is built and before starting.
    /// </summary>
    /// <param name="app">The endpoint route builder for mapping routes.</param>
    void MapRoutes(IEndpointRouteBuilder app) {}
}
