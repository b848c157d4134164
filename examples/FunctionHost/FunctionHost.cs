using System.Reflection;
using System.Runtime.Loader;
using VelbeTec.Core.Abstractions;

namespace VelbeTec.Examples.FunctionHost;

/// <summary>
/// The function runtime's part for a published function: loads its assembly, creates its
/// IFunctionHandler, runs its IFunctionStartup hooks, and serves <c>POST /</c> through Handle.
/// </summary>
public static class FunctionHost
{
    public static WebApplication Build(string assemblyPath, string[] args)
    {
        var assembly = Load(Path.GetFullPath(assemblyPath));
        var types = assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false }).ToList();
        var handlerType = types.FirstOrDefault(typeof(IFunctionHandler).IsAssignableFrom)
            ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no IFunctionHandler implementation.");

        var startups = types.Where(typeof(IFunctionStartup).IsAssignableFrom).ToList();
        // [DefaultFunctionStartup] picks one of several; a lone startup needs no mark.
        var startupType = startups.FirstOrDefault(t => t.IsDefined(typeof(DefaultFunctionStartupAttribute)))
            ?? (startups.Count <= 1 ? startups.FirstOrDefault()
                : throw new InvalidOperationException("Several IFunctionStartup implementations and none marked [DefaultFunctionStartup]."));
        var startup = startupType == null ? null : (IFunctionStartup)Activator.CreateInstance(startupType)!;

        var builder = WebApplication.CreateSlimBuilder(args);
        startup?.ConfigureServices(builder.Services);
        var app = builder.Build();

        // The handler may take the services its startup registered.
        var handler = (IFunctionHandler)ActivatorUtilities.CreateInstance(app.Services, handlerType);
        startup?.MapRoutes(app);

        app.MapPost("/", async (HttpContext ctx) =>
        {
            var request = new FunctionRequest(
                ctx.Request.Body,
                ctx.Request.ContentLength,
                name => ctx.Request.Headers.TryGetValue(name, out var values) ? values.FirstOrDefault()! : null!);
            var (status, body) = await handler.Handle(request);
            return Results.Text(body, "application/json", statusCode: status);
        });
        app.MapGet("/", () => Results.Ok());
        return app;
    }

    /// <summary>
    /// Loads the function beside its own dependencies. VelbeTec.Core.Abstractions resolves to the
    /// host's copy, so the function's IFunctionHandler is the host's.
    /// </summary>
    private static Assembly Load(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            var candidate = Path.Combine(dir, name.Name + ".dll");
            return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
        };
        return AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
    }
}
