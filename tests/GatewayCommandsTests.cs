/*
 * Drives the command-line client through Cli.RunAsync against the Gateway fixture's URL and checks
 * exit codes, stdout and stderr. Functions are deployed by posting a zip straight to the gateway's
 * function-deploy endpoint, so list, delete and logs have something to act on. The fixture is
 * shared by every test in the class, so each test uses its own function names and game ids and
 * asserts on those alone. The last two tests call ApiKeyProvisioner and LogFormatter directly,
 * without the gateway.
 */
using System.Net.Http.Json;
using System.Text.Json;
using VelbeTec.FaaS.Cli.Services;
using VelbeTec.FaaS.Cli.Ui;

namespace VelbeTec.FaaS.Tests;

public class GatewayCommandsTests(Gateway gateway) : IClassFixture<Gateway>
{
    private Task<Cli.Result> Run(params string[] args) => Cli.RunAsync(gateway.Url, Path.GetTempPath(), args);

    /// <summary>
    /// Fails with stderr and stdout as the message when the command did not exit 0; Clone lets the
    /// returned element outlive the parsed JsonDocument.
    /// </summary>
    private static JsonElement Json(Cli.Result result)
    {
        Assert.True(result.ExitCode == 0, result.Stderr + result.Stdout);
        return JsonDocument.Parse(result.Stdout).RootElement.Clone();
    }

    private async Task<string> DeployThroughGatewayAsync(string name)
    {
        using var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and the dispose
        // is what finishes the zip, so ToArray below sees a complete file holding one empty
        // Function.dll entry.
        using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
            archive.CreateEntry("Function.dll");
        using var http = new HttpClient { BaseAddress = new Uri(gateway.Url) };
        // System.Text.Json writes the zip byte array as a base64 string.
        var reply = await http.PostAsJsonAsync("function-deploy", new { pascalName = name, tag = "v1", zip = zip.ToArray() });
        reply.EnsureSuccessStatusCode();
        return name;
    }

    [Fact]
    public async Task List_shows_none_then_the_deployed_functions()
    {
        var before = await Run("list", "--json");
        // Other tests share the gateway and may already have deployed functions, so this checks
        // only that this test's name is absent rather than that the list is empty.
        Assert.DoesNotContain("ListedOne", before.Stdout);

        await DeployThroughGatewayAsync("ListedOne");
        await DeployThroughGatewayAsync("ListedTwo");
        var table = await Run("list");
        Assert.Equal(0, table.ExitCode);
        // The table shows the kebab-case image with its tag alongside the Pascal name.
        Assert.Contains("listed-one:v1", table.Stdout);
        Assert.Contains("ListedTwo", table.Stdout);
    }

    [Fact]
    public async Task Delete_by_name_and_by_csproj_and_rejects_a_bad_name()
    {
        await DeployThroughGatewayAsync("Doomed");
        Assert.Equal("deleted", Json(await Run("delete", "--name", "Doomed", "--json")).GetProperty("status").GetString());

        await DeployThroughGatewayAsync("DoomedToo");
        var project = Directory.CreateTempSubdirectory().FullName;
        // The function name is read from the VelbeTecFunctionName property in the project file, as
        // the output "Deleted DoomedToo" shows.
        File.WriteAllText(Path.Combine(project, "F.csproj"), "<Project><PropertyGroup><VelbeTecFunctionName>DoomedToo</VelbeTecFunctionName></PropertyGroup></Project>");
        var bySrc = await Run("delete", "--src", project);
        Assert.Contains("Deleted DoomedToo", bySrc.Stdout);

        // A kebab-case name is refused with exit code 1; deleting Doomed a second time then
        // reports that it is not found.
        var bad = await Run("delete", "--name", "not-pascal");
        Assert.Equal(1, bad.ExitCode);
        Assert.Contains("--name must be PascalCase", bad.Stderr);
        Assert.Contains("not found", (await Run("delete", "--name", "Doomed")).Stderr);
    }

    [Fact]
    public async Task Logs_honour_tail_and_since_and_reject_a_bad_since()
    {
        await DeployThroughGatewayAsync("Chatty");
        // The deploy left two log entries; --tail 1 keeps one, and a --since far in the future
        // keeps none.
        Assert.Equal(2, Json(await Run("logs", "--name", "Chatty", "--json")).GetArrayLength());
        Assert.Equal(1, Json(await Run("logs", "--name", "Chatty", "--tail", "1", "--json")).GetArrayLength());
        Assert.Equal(0, Json(await Run("logs", "--name", "Chatty", "--since", "2999-01-01T00:00:00Z", "--json")).GetArrayLength());
        Assert.Contains("Building image chatty:v1", (await Run("logs", "--name", "Chatty")).Stdout);

        // A value that is not a timestamp exits 1 instead of being ignored.
        var bad = await Run("logs", "--name", "Chatty", "--since", "yesterday");
        Assert.Equal(1, bad.ExitCode);
        Assert.Contains("Invalid --since value.", bad.Stderr);
    }

    [Fact]
    public async Task Apikey_provision_list_and_revoke()
    {
        var key = Json(await Run("apikey-provision", "--game-id", "keys-game", "--name", "Backend", "--json"));
        Assert.StartsWith("vk_", key.GetProperty("apiKey").GetString());
        // Without --name the key is still provisioned, and plain output warns on stderr that the
        // key must be saved now.
        var unnamed = await Run("apikey-provision", "--game-id", "keys-game");
        Assert.Contains("Save this API key now", unnamed.Stderr);

        // Reusing a key name in the same game fails with exit code 1.
        var taken = await Run("apikey-provision", "--game-id", "keys-game", "--name", "Backend");
        Assert.Equal(1, taken.ExitCode);
        Assert.Contains("API key 'Backend' already exists", taken.Stderr);

        var items = Json(await Run("apikey-list", "--game-id", "keys-game", "--json")).GetProperty("items");
        // The named and the unnamed key make two items for keys-game.
        Assert.Equal(2, items.GetArrayLength());
        Assert.Contains("Backend", (await Run("apikey-list", "--game-id", "keys-game")).Stdout);

        var keyId = key.GetProperty("keyId").GetString()!;
        Assert.Equal(0, (await Run("apikey-revoke", "--game-id", "keys-game", "--key-id", keyId)).ExitCode);
        // Revoking an already revoked key surfaces the gateway's HTTP 404 on stderr.
        var unknown = await Run("apikey-revoke", "--game-id", "keys-game", "--key-id", keyId);
        Assert.Contains("HTTP 404", unknown.Stderr);
    }

    [Fact]
    public async Task Config_set_masks_secrets_and_refuses_no_fields()
    {
        // The client id is echoed back while the secret given with it must not appear in stdout.
        var set = await Run("config-set", "--game-id", "cfg-game", "--eos-client-id", "client-1", "--eos-client-secret", "hunter2");
        Assert.Equal(0, set.ExitCode);
        Assert.Contains("client-1", set.Stdout);
        Assert.DoesNotContain("hunter2", set.Stdout);

        // With no field given the command exits 1, and in --json mode the error body with its
        // detail still goes to stdout.
        var empty = await Run("config-set", "--game-id", "cfg-game", "--json");
        Assert.Equal(1, empty.ExitCode);
        Assert.Contains("At least one configuration field must be provided", JsonDocument.Parse(empty.Stdout).RootElement.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task Entity_commands_authenticate_with_an_api_key()
    {
        using var http = new HttpClient { BaseAddress = new Uri(gateway.Url) };
        // Three entities are seeded by calling data-upsert directly with only the X-Game-Id
        // header, before any API key exists.
        foreach (var entity in new[] { "Player", "Item", "Guild" })
        {
            using var upsert = new HttpRequestMessage(HttpMethod.Post, "data-upsert") { Content = JsonContent.Create(new { entity, id = "1" }) };
            upsert.Headers.Add("X-Game-Id", "ent-game");
            (await http.SendAsync(upsert)).EnsureSuccessStatusCode();
        }
        var apiKey = Json(await Run("apikey-provision", "--game-id", "ent-game", "--json")).GetProperty("apiKey").GetString()!;

        Assert.Equal(3, Json(await Run("entity-list", "--game-id", "ent-game", "--api-key", apiKey, "--json")).GetProperty("entities").GetArrayLength());
        Assert.Contains("Dropped entity Item", (await Run("entity-drop", "--game-id", "ent-game", "--entity", "Item", "--api-key", apiKey)).Stdout);
        // With no --api-key flag the key is taken from this environment variable; it is
        // process-wide, so the finally block clears it to keep it out of later tests.
        Environment.SetEnvironmentVariable("VELBETEC_API_KEY", apiKey);
        try
        {
            // Item was dropped above, so two of the three seeded entities remain to be dropped.
            Assert.Equal(2, Json(await Run("entity-drop-all", "--game-id", "ent-game", "--json")).GetProperty("droppedCount").GetInt32());
        }
        finally
        {
            Environment.SetEnvironmentVariable("VELBETEC_API_KEY", null);
        }

        // A missing key and a wrong key fail with different messages.
        var noKey = await Run("entity-list", "--game-id", "ent-game");
        Assert.Contains("API key is required for this command.", noKey.Stderr);
        Assert.Contains("Invalid API key", (await Run("entity-list", "--game-id", "ent-game", "--api-key", "wrong")).Stderr);
    }

    [Fact]
    public void SuggestNextAvailable_continues_trailing_digits_and_skips_taken_names()
    {
        // A name without trailing digits continues at 1, and trailing digits continue upward past
        // taken names (Key2 and Key3 taken gives Key4); with eleven trailing nines the suggestion
        // is Key1.
        Assert.Equal("Key1", ApiKeyProvisioner.SuggestNextAvailable("Key", new HashSet<string> { "Key" }));
        Assert.Equal("Key4", ApiKeyProvisioner.SuggestNextAvailable("Key2", new HashSet<string> { "Key2", "Key3" }));
        Assert.Equal("Key1", ApiKeyProvisioner.SuggestNextAvailable("Key99999999999", new HashSet<string>()));
        // When K1 to K1000 are all taken the method throws CliError rather than searching further.
        var full = Enumerable.Range(1, 1000).Select(i => $"K{i}").ToHashSet();
        Assert.Throws<VelbeTec.FaaS.Cli.Application.CliError>(() => ApiKeyProvisioner.SuggestNextAvailable("K", full));
    }

    [Fact]
    public void LogFormatter_collapses_watchdog_and_logger_lines()
    {
        // NO_COLOR is set so the formatted lines carry no colour codes to compare.
        Environment.SetEnvironmentVariable("NO_COLOR", "1");
        // The timestamp and "stdout:" prefix are dropped, the padding after the level collapses to
        // one space, and the trailing CRLF is removed.
        Assert.Equal("info: Auth.Middleware[0] signed in", LogFormatter.Format("2025/01/02 03:04:05 stdout: info:   Auth.Middleware[0] signed in\r\n"));
        Assert.Equal("warn: disk low", LogFormatter.Format("warn: disk low"));
        // A line without a level keeps its six leading spaces after the "stderr:" prefix is
        // dropped.
        Assert.Equal("      body line", LogFormatter.Format("2025/01/02 03:04:05 stderr:       body line"));
    }
}
