/*
 * Runs the init command in three shapes: a standalone function, a solution with a first function,
 * and a function added inside an existing solution. Each test gets a fresh folder from
 * Scaffold.WorkDirAsync, whose nuget.config points at the locally packed library, and then runs
 * dotnet build on the result. The checks read the generated csproj, handler, sln and appsettings
 * files to see where the name, game id and API key ended up.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelbeTec.FaaS.Tests;

[CollectionDefinition("scaffold", DisableParallelization = true)]
public class ScaffoldCollection;

/// <summary>
/// `dotnet new install` keeps one list of templates for the user, so the tests that scaffold run
/// one at a time.
/// </summary>
[Collection("scaffold")]
public class InitTests(Gateway gateway) : IClassFixture<Gateway>
{
    private static JsonNode ReadJson(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    private static async Task AssertBuildsAsync(string dir, string? target = null)
    {
        // Build output goes into the assertion message, so a failing scaffold shows its compiler
        // errors.
        var build = await Scaffold.RunAsync("dotnet", dir, target == null ? ["build"] : ["build", target]);
        Assert.True(build.ExitCode == 0, build.Output);
    }

    [Fact]
    public async Task Standalone_function_is_scaffolded_with_its_api_key_and_builds()
    {
        var work = await Scaffold.WorkDirAsync();
        // The with-startup template is requested here, and --json gives a result that is checked
        // only for success.
        var result = await Cli.RunAsync(gateway.Url, work, "init", "--name", "Lobby", "--game-id", "game-a", "--template", "with-startup", "--json");
        Assert.True(result.ExitCode == 0, result.Stderr + result.Stdout);

        var project = Path.Combine(work, "Function.Lobby");
        Assert.Contains("<VelbeTecFunctionName>Lobby</VelbeTecFunctionName>", File.ReadAllText(Path.Combine(project, "Function.Lobby.csproj")));
        Assert.Contains("class LobbyHandler : IFunctionHandler", File.ReadAllText(Path.Combine(project, "LobbyHandler.cs")));
        // init writes the game id and a provisioned key starting with "vk_" into the project's own
        // appsettings.json.
        var settings = ReadJson(Path.Combine(project, "appsettings.json"))["VelbeTec"]!;
        Assert.Equal("game-a", settings["GameId"]!.GetValue<string>());
        Assert.StartsWith("vk_", settings["ApiKey"]!.GetValue<string>());
        await AssertBuildsAsync(project);

        // Running init again into the same, now non-empty folder is refused.
        var again = await Cli.RunAsync(gateway.Url, work, "init", "--name", "Lobby", "--game-id", "game-a");
        Assert.Contains("already exists and is not empty", again.Stderr);
    }

    [Fact]
    public async Task Solution_with_a_first_function_builds()
    {
        var work = await Scaffold.WorkDirAsync();
        var result = await Cli.RunAsync(gateway.Url, work, "init", "--solution", "--name", "Arena", "--game-id", "game-b", "--function", "Inventory");
        Assert.True(result.ExitCode == 0, result.Stderr);

        var solution = Path.Combine(work, "Arena");
        var sln = File.ReadAllText(Path.Combine(solution, "Arena.sln"));
        Assert.Contains("Arena.Shared.Entities", sln);
        Assert.Contains("Function.Inventory", sln);
        // For a solution the game id lives in the solution-level appsettings.Common.json.
        Assert.Equal("game-b", ReadJson(Path.Combine(solution, "appsettings.Common.json"))["VelbeTec"]!["GameId"]!.GetValue<string>());
        await AssertBuildsAsync(solution, "Arena.sln");
    }

    [Fact]
    public async Task Function_inside_a_solution_takes_its_game_id_and_joins_the_sln()
    {
        var work = await Scaffold.WorkDirAsync();
        Assert.Equal(0, (await Cli.RunAsync(gateway.Url, work, "init", "--solution", "--name", "Keep", "--game-id", "game-c", "--json")).ExitCode);
        var solution = Path.Combine(work, "Keep");

        // The "ignored" game id loses to the solution's game-c, which init reports back in its
        // JSON.
        var result = await Cli.RunAsync(gateway.Url, solution, "init", "--name", "Shop", "--game-id", "ignored", "--json");
        Assert.True(result.ExitCode == 0, result.Stdout);
        Assert.Equal("game-c", JsonDocument.Parse(result.Stdout).RootElement.GetProperty("gameId").GetString());
        Assert.Contains("Function.Shop", File.ReadAllText(Path.Combine(solution, "Keep.sln")));
        // The JsonNode indexer returns null for an absent key, so this checks that the new
        // function's appsettings.json carries no GameId of its own.
        Assert.Null(ReadJson(Path.Combine(solution, "Function.Shop", "appsettings.json"))["VelbeTec"]!["GameId"]);
        await AssertBuildsAsync(solution, "Keep.sln");
    }
}
