/*
 * Tests deploy, update and publish on projects that init scaffolds, checking the CLI's output and
 * what list and logs show afterwards. InitFunctionAsync creates a standalone function for
 * ship-game in a fresh work folder and returns the project folder, from which later commands run
 * without --src. The class shares the "scaffold" collection with InitTests, so these tests run one
 * at a time with the other scaffolding tests.
 */
using System.Text.Json;

namespace VelbeTec.FaaS.Tests;

/// <summary>
/// deploy, update and publish on projects that init scaffolded, against the gateway stand-in.
/// </summary>
[Collection("scaffold")]
public class ShipTests(Gateway gateway) : IClassFixture<Gateway>
{
    private Task<Cli.Result> Run(string dir, params string[] args) => Cli.RunAsync(gateway.Url, dir, args);

    private static JsonElement Json(Cli.Result result)
    {
        Assert.True(result.ExitCode == 0, result.Stderr + result.Stdout);
        return JsonDocument.Parse(result.Stdout).RootElement.Clone();
    }

    private async Task<string> InitFunctionAsync(string name)
    {
        var work = await Scaffold.WorkDirAsync();
        // Json here only asserts that init exited 0; the parsed result is discarded.
        Json(await Run(work, "init", "--name", name, "--game-id", "ship-game", "--json"));
        return Path.Combine(work, "Function." + name);
    }

    [Fact]
    public async Task Deploy_ships_a_scaffolded_function_once()
    {
        var project = await InitFunctionAsync("Courier");
        // The image is the kebab-case function name plus the tag, here "courier:v1".
        var deployed = Json(await Run(project, "deploy", "--tag", "v1", "--json"));
        Assert.Equal("courier:v1", deployed.GetProperty("image").GetString());
        Assert.Contains("courier:v1", (await Run(project, "list")).Stdout);

        // Run from the temp folder, --src names the project, and a second deploy of the same
        // function fails with exit code 1.
        var again = await Run(Path.GetTempPath(), "deploy", "--src", project);
        Assert.Equal(1, again.ExitCode);
        Assert.Contains("Function 'Courier' already exists.", again.Stderr);
    }

    [Fact]
    public async Task Update_replaces_the_image_and_logs_both()
    {
        var project = await InitFunctionAsync("Ledger");
        Json(await Run(project, "deploy", "--json"));
        // The project was deployed without --tag; update with v2 replaces the image that list then
        // shows.
        Assert.Contains("Updated Ledger", (await Run(project, "update", "--tag", "v2")).Stdout);

        Assert.Contains("ledger:v2", (await Run(project, "list")).Stdout);
        var logs = (await Run(project, "logs")).Stdout;
        Assert.Contains("Deployed Ledger", logs);
        Assert.Contains("Updated Ledger with image ledger:v2", logs);
    }

    [Fact]
    public async Task Publish_deploys_new_functions_and_updates_deployed_ones()
    {
        var work = await Scaffold.WorkDirAsync();
        // A solution with its first function prints two JSON documents, one for each.
        Assert.Equal(0, (await Run(work, "init", "--solution", "--name", "Realm", "--game-id", "realm-game", "--function", "Forge", "--json")).ExitCode);
        var solution = Path.Combine(work, "Realm");
        Json(await Run(solution, "init", "--name", "Market", "--json"));
        // Forge is deployed beforehand and Market is not, so publish must choose update for one
        // and deploy for the other.
        Json(await Run(Path.Combine(solution, "Function.Forge"), "deploy", "--json"));

        var results = Json(await Run(solution, "publish", "--json", "--yes", "--tag", "p1")).GetProperty("results");
        // Maps each function name to the action publish took for it.
        var actions = results.EnumerateArray().ToDictionary(r => r.GetProperty("function").GetString()!, r => r.GetProperty("action").GetString());
        Assert.Equal("update", actions["Forge"]);
        Assert.Equal("deploy", actions["Market"]);
        Assert.All(results.EnumerateArray(), r => Assert.Equal("ok", r.GetProperty("status").GetString()));
        Assert.Contains("market:p1", (await Run(solution, "list")).Stdout);
    }

    [Fact]
    public async Task Publish_refuses_a_new_function_without_an_api_key()
    {
        var work = await Scaffold.WorkDirAsync();
        Assert.Equal(0, (await Run(work, "init", "--solution", "--name", "Bare", "--game-id", "bare-game", "--function", "Keyless", "--json")).ExitCode);
        var solution = Path.Combine(work, "Bare");
        // Overwriting appsettings.json with an empty object removes the API key that init wrote
        // for this function.
        File.WriteAllText(Path.Combine(solution, "Function.Keyless", "appsettings.json"), "{}");

        // Publish fails with exit code 1, and list confirms that Keyless was not deployed.
        var result = await Run(solution, "publish", "--yes");
        Assert.Equal(1, result.ExitCode);
        Assert.Contains("Function 'Keyless' has no VelbeTec:ApiKey", result.Stderr);
        Assert.DoesNotContain("Keyless", (await Run(solution, "list")).Stdout);
    }
}
