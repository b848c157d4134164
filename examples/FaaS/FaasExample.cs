/*
 * Builds a web app that exposes the function handlers of VelbeTec.Core.FaaS as HTTP routes.
 * FaasOptions is bound from configuration. Its GatewayUrl becomes the base address of the typed
 * HttpClient behind IFaasGateway. Each route resolves its handler per request and writes the
 * handler's status and body out as JSON text. A FaasException from a handler becomes a plain-text
 * reply that carries the gateway's status and detail.
 */
using Microsoft.Extensions.Options;
using VelbeTec.Core.FaaS;
using VelbeTec.Core.FaaS.Handlers;

namespace VelbeTec.Examples.FaaS;

public static class FaasExample
{
  public static WebApplication Build(string[] args)
  {
    var builder = WebApplication.CreateSlimBuilder(args);
    builder.Services.Configure<FaasOptions>(builder.Configuration.GetSection(FaasOptions.SectionName));
    // The base address is read from options when the client is created, so a GatewayUrl that is
    // not an absolute URI makes the Uri constructor throw at that point.
    builder.Services.AddHttpClient<IFaasGateway, FaasGateway>((sp, http) =>
      http.BaseAddress = new Uri(sp.GetRequiredService<IOptions<FaasOptions>>().Value.GatewayUrl));
    builder.Services.AddTransient<DeployFunctionHandler>().AddTransient<UpdateFunctionHandler>()
      .AddTransient<DeleteFunctionHandler>().AddTransient<ListFunctionsHandler>()
      .AddTransient<InvokeFunctionHandler>().AddTransient<InvokeAsyncFunctionHandler>();
    var app = builder.Build();

    Map<DeployFunctionHandler>(app, "POST", "/functions", (h, r) => h.Handle(r));
    Map<UpdateFunctionHandler>(app, "PUT", "/functions", (h, r) => h.Handle(r));
    Map<DeleteFunctionHandler>(app, "DELETE", "/functions", (h, r) => h.Handle(r));
    Map<ListFunctionsHandler>(app, "GET", "/functions", (h, r) => h.Handle(r));
    Map<InvokeFunctionHandler>(app, "POST", "/invoke", (h, r) => h.Handle(r));
    Map<InvokeAsyncFunctionHandler>(app, "POST", "/invoke-async", (h, r) => h.Handle(r));
    return app;
  }

  private static void Map<THandler>(
    WebApplication app, string method, string path, Func<THandler, HttpRequest, Task<(int StatusCode, string Body)>> handle)
    where THandler : notnull
  {
    // Handlers are transient and are resolved from ctx.RequestServices, so each request gets a new
    // instance.
    app.MapMethods(path, [method], async (HttpContext ctx) =>
    {
      try
      {
        var (status, reply) = await handle(ctx.RequestServices.GetRequiredService<THandler>(), ctx.Request);
        return Results.Text(reply, "application/json", statusCode: status);
      }
      catch (FaasException ex)
      {
        // The handlers leave gateway errors to the host: pass on the gateway's status and text.
        return Results.Text(ex.Detail, "text/plain", statusCode: (int)ex.StatusCode);
      }
    });
  }
}
