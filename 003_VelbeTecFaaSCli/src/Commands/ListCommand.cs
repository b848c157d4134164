/*
 * Lists deployed functions by posting an empty request to the "function-list" endpoint and
 * checking the response. In JSON mode the raw body is printed as received; otherwise each array
 * element becomes a table row showing its name, ready and desired replica counts, invocation count
 * and image.
 */
using System.Globalization;
using System.Text.Json;
using VelbeTec.FaaS.Cli.Application;
using VelbeTec.FaaS.Cli.Ui;

namespace VelbeTec.FaaS.Cli.Commands;

internal static class ListCommand
{
    internal static async Task<int> RunAsync(HttpClient http, string[] args)
    {
        bool jsonMode = OutputMode.IsJson(args);

        using var response = await http.PostAsync("function-list", null);
        await ErrorRenderer.EnsureSuccessAsync(response, "list functions");

        string body = await response.Content.ReadAsStringAsync();
        // The body is echoed without parsing, so its shape is never checked in JSON mode.
        if (jsonMode) { Console.WriteLine(body); return 0; }

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // A root that is not an array is treated the same as an empty array: the message is
        // printed and the exit code is still 0.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
        {
            Output.Line(Output.DimText("No functions deployed."));
            return 0;
        }

        Output.Heading($"Deployed functions ({root.GetArrayLength()})");
        var table = new Table()
            .AddColumn("Name", Table.Align.Left)
            .AddColumn("Ready", Table.Align.Right)
            .AddColumn("Invocations", Table.Align.Right)
            .AddColumn("Image", Table.Align.Left);

        foreach (var fn in root.EnumerateArray())
        {
            string name = fn.GetProperty("name").GetString() ?? "";
            string image = fn.GetProperty("image").GetString() ?? "";
            // GetProperty throws if a field is missing, and GetInt32 throws if the value is not an
            // int32.
            int replicas = fn.GetProperty("replicas").GetInt32();
            int ready = fn.GetProperty("availableReplicas").GetInt32();
            int count = fn.GetProperty("invocationCount").GetInt32();
            string readyCell = $"{ready}/{replicas}";
            // Colour rule: 3/3 is Ok, 0/3 is Bad and 1/3 is Warning; 0/0 is Bad because replicas >
            // 0 fails and ready is 0.
            string readyColored = ready == replicas && replicas > 0
                ? Output.Ok(readyCell)
                : ready == 0 ? Output.Bad(readyCell) : Output.Warning(readyCell);
            table.AddRow(
                Output.Id(name),
                readyColored,
                count.ToString(CultureInfo.InvariantCulture),
                Output.DimText(image));
        }
        table.Render();
        return 0;
    }
}
