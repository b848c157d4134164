/*
 * Checks the CLI's command-line behaviour end to end through child processes: help and usage
 * output, unknown commands, and the missing-URL and unreachable-gateway errors in both text and
 * JSON form. It also checks, in-process, how PublishPlanner sorts function projects into deploys
 * and updates.
 */
using System.Text.Json;
using VelbeTec.FaaS.Cli.Application;
using static VelbeTec.FaaS.Cli.Application.SolutionProjects;

namespace VelbeTec.FaaS.Tests;

public class CliBasicsTests
{
    [Fact]
    public async Task Help_lists_the_commands_and_no_arguments_exits_1()
    {
        var help = await Cli.RunAsync(null, Path.GetTempPath(), "--help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("apikey-provision", help.Stdout);
        Assert.Contains("entity-drop-all", help.Stdout);

        // With no arguments the usage text still goes to stdout, but the exit code is 1, unlike
        // the 0 that --help gives.
        var none = await Cli.RunAsync(null, Path.GetTempPath());
        Assert.Equal(1, none.ExitCode);
        Assert.Contains("Commands", none.Stdout);
    }

    [Fact]
    public async Task Unknown_command_is_reported()
    {
        var result = await Cli.RunAsync("http://127.0.0.1:9", Path.GetTempPath(), "frobnicate");
        Assert.Equal(1, result.ExitCode);
        Assert.Contains("Unknown command: frobnicate", result.Stderr);
    }

    [Fact]
    public async Task Missing_gateway_url_is_rendered_for_a_person_and_as_json()
    {
        var person = await Cli.RunAsync(null, Path.GetTempPath(), "list");
        Assert.Equal(1, person.ExitCode);
        Assert.Contains("FaaS gateway URL is not configured.", person.Stderr);
        Assert.Contains("FAAS_GATEWAY_URL", person.Stderr);

        var json = await Cli.RunAsync(null, Path.GetTempPath(), "list", "--json");
        Assert.Equal(1, json.ExitCode);
        using var doc = JsonDocument.Parse(json.Stdout);
        Assert.Equal("FaaS gateway URL is not configured.", doc.RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Closed_gateway_port_ends_in_a_rendered_error()
    {
        // This loopback port is expected to refuse the connection, and the failure must come back
        // as JSON with status error.
        var json = await Cli.RunAsync("http://127.0.0.1:9", Path.GetTempPath(), "list", "--json");
        Assert.Equal(1, json.ExitCode);
        Assert.Equal("error", JsonDocument.Parse(json.Stdout).RootElement.GetProperty("status").GetString());
        // Stack frames print as lines indented with "   at ", so this checks that no exception
        // trace reached either stream.
        Assert.DoesNotContain("   at ", json.Stdout + json.Stderr);
    }

    [Fact]
    public void PublishPlanner_splits_deploys_from_updates_and_filters_by_flag()
    {
        FunctionProject[] projects = [new("a/A.csproj", "a", "Shop"), new("b/B.csproj", "b", "Inventory")];
        // The lower-case "shop" does not mark Shop as deployed. So Shop is planned as Deploy and
        // Inventory as Update, in project order.
        var deployed = new HashSet<string> { "Inventory", "shop" };

        var all = PublishPlanner.Build(projects, deployed, onlyNew: false, onlyExisting: false);
        Assert.Equal([PublishPlanner.ActionKind.Deploy, PublishPlanner.ActionKind.Update], all.Select(a => a.Kind));

        // onlyNew keeps just the Deploy actions and onlyExisting just the Update actions; both
        // together leave nothing.
        Assert.Equal(["Shop"], PublishPlanner.Build(projects, deployed, true, false).Select(a => a.Project.PascalName));
        Assert.Equal(["Inventory"], PublishPlanner.Build(projects, deployed, false, true).Select(a => a.Project.PascalName));
        Assert.Empty(PublishPlanner.Build(projects, deployed, true, true));
    }
}
