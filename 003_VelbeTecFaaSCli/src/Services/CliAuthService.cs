using System.Net.Http;
using System.Text;
using System.Text.Json;
using VelbeTec.FaaS.Cli.Application;

namespace VelbeTec.FaaS.Cli.Services;

// Two ways to get a JWT access token for the Functions auth: AuthenticateAsync uses the debug-token grant (auth-debug);
// AuthenticateWithApiKeyAsync uses the API-key grant (auth-apikey).
internal static class CliAuthService
{
    // Identifier sent with the debug-token grant.
    private const string Identifier = "cli-admin";

    internal static async Task<string> AuthenticateAsync(HttpClient http, string gameId)
    {
        // Build the request body via the serializer rather than by string interpolation.
        string bodyJson = JsonSerializer.Serialize(new { identifier = Identifier });

        using HttpRequestMessage request = new(HttpMethod.Post, "auth-debug")
        {
            Content = new StringContent(bodyJson, Encoding.UTF8, "application/json"),
        };
        // Unlike the provisioning calls, no Authorization header is sent; the game id and fixed
        // identifier are the whole grant.
        request.Headers.TryAddWithoutValidation("X-Game-Id", gameId);

        using HttpResponseMessage response = await http.SendAsync(request);
        // The body is read before the status check, but EnsureSuccessStatusCode discards it, so
        // the error carries only the status.
        string responseJson = await response.Content.ReadAsStringAsync();
        response.EnsureSuccessStatusCode();

        using JsonDocument doc = JsonDocument.Parse(responseJson);
        JsonElement root = doc.RootElement;
        // GetProperty throws KeyNotFoundException when accessToken is absent; the null fallback
        // covers only a JSON null value.
        return root.GetProperty("accessToken").GetString()
            ?? throw new HttpRequestException("Missing accessToken in AuthDebug response");
    }

    // Authenticate with an API key and return the issued access token.
    // gameId scopes the lookup; apiKey is the plaintext key.
    internal static async Task<string> AuthenticateWithApiKeyAsync(HttpClient http, string gameId, string apiKey)
    {
        // Build the body safely (not by interpolating the key into raw JSON) so no JSON-encoding/injection risk from the key value.
        string bodyJson = JsonSerializer.Serialize(new { apiKey });

        using HttpRequestMessage request = new(HttpMethod.Post, "auth-apikey")
        {
            Content = new StringContent(bodyJson, Encoding.UTF8, "application/json"),
        };
        request.Headers.TryAddWithoutValidation("X-Game-Id", gameId);

        using HttpResponseMessage response = await http.SendAsync(request);
        // Checks status before reading the body, so failures are reported through ErrorRenderer
        // with the action text.
        await ErrorRenderer.EnsureSuccessAsync(response, $"authenticate API key for game '{gameId}'");
        string json = await response.Content.ReadAsStringAsync();

        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        return root.GetProperty("accessToken").GetString()
            ?? throw new HttpRequestException("Missing accessToken in AuthApikey response");
    }

    // For commands that require an API key. --api-key takes precedence over $VELBETEC_API_KEY. Returns the resolved key.
    internal static string RequireApiKey(string[] args)
    {
        // An empty --api-key value does not fall back to the environment variable; it is rejected
        // below as blank.
        string? apiKey = ArgParser.GetValue(args, "--api-key")
            ?? Environment.GetEnvironmentVariable("VELBETEC_API_KEY");
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new CliError(
                "API key is required for this command.",
                "Maintenance commands authenticate with a system-level token (API key flow).",
                "Pass --api-key <key> or set the VELBETEC_API_KEY environment variable.");
        }
        return apiKey;
    }
}
