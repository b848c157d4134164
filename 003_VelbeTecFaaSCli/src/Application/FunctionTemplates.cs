/*
 * Produces the text of the three generated build files: a multi-stage Dockerfile, a minimal web
 * host that calls the handler, and a web project that compiles the handler source by link. The
 * Dockerfile publishes the project and runs it behind the watchdog binary, which listens on 8080
 * and forwards to 8082, where the generated host listens. A mismatch in either port between these
 * templates would break request forwarding.
 */
namespace VelbeTec.FaaS.Cli.Application;

internal static class FunctionTemplates
{
    /// <summary>
    /// assemblyName must equal the project file's name, because fprocess starts that dll.
    /// </summary>
    internal static string Dockerfile(string entrypointCsproj, string assemblyName) =>
        $"""
         FROM mcr.microsoft.com/dotnet/sdk:10.0 AS build
         WORKDIR /src
         COPY . .
         RUN dotnet publish {entrypointCsproj} -c Release -o /app/publish /p:UseAppHost=false

         FROM ghcr.io/openfaas/of-watchdog:0.10.4 AS watchdog

         FROM mcr.microsoft.com/dotnet/aspnet:10.0 AS final
         WORKDIR /app
         COPY --from=build /app/publish .
         COPY --from=watchdog /fwatchdog /usr/bin/fwatchdog

         ENV fprocess="dotnet {assemblyName}.dll"
         ENV upstream_url="http://127.0.0.1:8082"
         ENV mode="http"
         ENV write_timeout="60s"
         ENV read_timeout="60s"

         EXPOSE 8080
         HEALTHCHECK --interval=3s CMD [ -e /tmp/.lock ] || exit 1
         CMD ["fwatchdog"]
         """;

    /// <summary>
    /// The double-dollar raw string keeps the lambda's single braces literal, so only the {{...}}
    /// placeholder is filled in. POST requests pass the body, its length and a header lookup
    /// returning the first value or null to the handler, and the handler's status and text are
    /// returned as JSON.
    /// </summary>
    internal static string Program(string handlerFullName) =>
        $$"""
          using VelbeTec.Core.Abstractions;

          var builder = WebApplication.CreateSlimBuilder(args);
          var app = builder.Build();

          var handler = new {{handlerFullName}}();

          app.MapPost("/", async (HttpContext ctx) =>
          {
              var request = new FunctionRequest(
                  ctx.Request.Body,
                  ctx.Request.ContentLength,
                  name => ctx.Request.Headers.TryGetValue(name, out var values) ? values.FirstOrDefault() : null);
              var (status, body) = await handler.Handle(request);
              return Results.Text(body, "application/json", statusCode: status);
          });

          app.MapGet("/", () => Results.Ok());

          app.Run("http://0.0.0.0:8082");
          """;

    /// <summary>
    /// The handler source is compiled from its own location under the fixed name Handler.cs, and
    /// refs stays empty when there are no references, so no empty ItemGroup is written.
    /// </summary>
    internal static string Csproj(string handlerCsPath, IReadOnlyList<string> projectReferences)
    {
        var friendlyCsPath = handlerCsPath;
        
        var refs = projectReferences.Count > 0
            ? "\n  <ItemGroup>\n" +
              string.Join("\n", projectReferences.Select(p => $"    <ProjectReference Include=\"{p}\" />")) +
              "\n  </ItemGroup>"
            : string.Empty;

        return
            $$"""
              <Project Sdk="Microsoft.NET.Sdk.Web">
                <PropertyGroup>
                  <TargetFramework>net10.0</TargetFramework>
                  <Nullable>enable</Nullable>
                  <ImplicitUsings>enable</ImplicitUsings>
                </PropertyGroup>
                <ItemGroup>
                  <Compile Include="{{friendlyCsPath}}" Link="Handler.cs" />
                </ItemGroup>{{refs}}
              </Project>
              """;
    }
}
