using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using VelbeTec.FaaS.Cli.Application;

namespace VelbeTec.FaaS.Cli.Services;

// Shared “create a fresh API key” flow used by tenant-create --provision-key and sdk-init. Both (1) fetch the game’s existing key
// names so a colliding name becomes either a hard error or an auto-rename suggestion, then (2) call the apikey-provision function
// with the (possibly renamed) name. Factored out so the two consumers can’t drift; they differ only in how a name collision is reacted
// to — tenant-create fails fast; sdk-init prompts and offers a numeric-suffix rename.
internal static class ApiKeyProvisioner
{
    // What a successful provisioning call yields: the raw key (the one thing we can’t get back later), its id, the name it was stored
    // under, and when it was created (may be null if the function didn’t return one).
    internal sealed record ProvisionedApiKey(string ApiKey, string KeyId, string Name, string? CreatedAt, string RawResponse);

    // Provision a new API key for gameId, first checking the requested name against the game’s existing keys.
    //   onNameCollision — null → a colliding name throws a CliError (tenant-create’s fail-fast behaviour). Supplied → it gets
    //           (requestedName, suggestedName) and returns true to rename, or false to abort (sdk-init’s prompt).
    internal static async Task<ProvisionedApiKey> ProvisionAsync(HttpClient http, string gameId, string name, Func<string, string, Task<bool>>? onNameCollision = null)
    {
        // The token is fetched before the name check so both the list call and the provision call
        // reuse one bearer token.
        string accessToken = await CliAuthService.AuthenticateAsync(http, gameId);
        string? resolvedName = name;

        // A null or blank name skips the collision check entirely; a null name later sends an
        // empty JSON body instead of a name.
        if (!string.IsNullOrWhiteSpace(resolvedName))
        {
            ExistingKeys existing = await FetchExistingKeysAsync(http, gameId, accessToken);
            // Comparison is ordinal, so "mykey" does not collide with "MyKey".
            if (existing.Names.Contains(resolvedName))
            {
                if (onNameCollision is null)
                {
                    // The id map can lack a name whose listed keyId was missing or blank, hence
                    // the "unknown" fallback.
                    string existingKeyId = existing.KeyIdByName.TryGetValue(resolvedName, out string? id) ? id : "unknown";
                    throw new CliError(
                        $"API key '{resolvedName}' already exists for game '{gameId}'.",
                        "Existing key id: " + existingKeyId + ".",
                        $"Either pick a different function name, or revoke the existing key first via `velbetec-cli apikey-revoke --game-id {gameId} --key-id {existingKeyId}`.");
                }

                // The suggestion is computed only when a callback exists, since the fail-fast path
                // never offers a rename.
                string suggested = SuggestNextAvailable(resolvedName, existing.Names);
                if (!await onNameCollision(resolvedName, suggested))
                {
                    throw new CliError(
                        "API key '" + resolvedName + "' already exists and the rename was declined.",
                        null,
                        $"Revoke the existing key (`velbetec-cli apikey-revoke --game-id {gameId} --key-id {existing.KeyIdByName.GetValueOrDefault(resolvedName, "unknown")}`) or re-run and accept the suggested name.");
                }
                // The suggested name is not re-checked against the server, so a key created
                // meanwhile with that name is not detected here.
                resolvedName = suggested;
            }
        }

        // Serializing keeps quotes and backslashes in the name valid JSON.
        string requestJson = resolvedName is null
            ? "{}"
            : JsonSerializer.Serialize(new { name = resolvedName });

        using HttpRequestMessage request = new(HttpMethod.Post, "apikey-provision")
        {
            Content = new StringContent(requestJson, Encoding.UTF8, "application/json"),
        };
        request.Headers.TryAddWithoutValidation("X-Game-Id", gameId);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);

        using HttpResponseMessage response = await http.SendAsync(request);
        await ErrorRenderer.EnsureSuccessAsync(response, $"provision API key for game '{gameId}'");

        string json = await response.Content.ReadAsStringAsync();
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // A missing or non-string apiKey or keyId becomes an empty string rather than an error, so
        // callers see "" instead of an exception.
        string apiKey = root.TryGetProperty("apiKey", out JsonElement ak) && ak.ValueKind == JsonValueKind.String ? ak.GetString() ?? string.Empty : string.Empty;
        string keyId = root.TryGetProperty("keyId", out JsonElement ki) && ki.ValueKind == JsonValueKind.String ? ki.GetString() ?? string.Empty : string.Empty;
        string? createdName = root.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        string? createdAt = root.TryGetProperty("createdAt", out JsonElement ca) && ca.ValueKind == JsonValueKind.String ? ca.GetString() : null;
        // The name echoed by the server wins over the requested one; if neither exists, Name is
        // null despite its non-nullable type.
        return new ProvisionedApiKey(apiKey, keyId, createdName ?? resolvedName, createdAt, json);
    }

    // Return the first name in the sequence "<requested>1", "<requested>2", … that’s not in the provided set. Strips any trailing
    // digits from the requested base so "MyKey2" suggests "MyKey3", not "MyKey21".
    internal static string SuggestNextAvailable(string requested, ISet<string> existing)
    {
        int split = requested.Length;
        // Only trailing digits are stripped: "Key2v3" yields base "Key2v" and start 4.
        while (split > 0 && char.IsDigit(requested[split - 1]))
        {
            split--;
        }
        string baseName = requested[..split];
        string trailingDigits = requested[split..];
        // A digit run too long for int, such as "Key99999999999", fails TryParse and restarts at
        // 1, giving "Key1".
        int start = string.IsNullOrEmpty(trailingDigits) || !int.TryParse(trailingDigits, out int n) ? 1 : n + 1;

        // Tries at most 1000 names: from "MyKey2" that is "MyKey3" through "MyKey1002".
        for (int suffix = start; suffix < start + MaxSuffixAttempts; suffix++)
        {
            string candidate = $"{baseName}{suffix}";
            if (!existing.Contains(candidate))
            {
                return candidate;
            }
        }
        throw new CliError(
            "Could not find an available API key name starting from '" + requested + "'.",
            $"Tried {MaxSuffixAttempts} consecutive suffixes, all taken.",
            "Revoke some of the existing keys or pick a different base name.");
    }

    /// <summary>
    /// Bounds the search so a densely taken sequence ends in a CliError rather than looping on.
    /// </summary>
    private const int MaxSuffixAttempts = 1000;

    // The game’s existing key names, plus their key ids for the error path.
    private sealed record ExistingKeys(HashSet<string> Names, Dictionary<string, string> KeyIdByName);

    // Fetch the game’s existing API key names (and ids — used to point the user at the right key to revoke). HTTP and JSON failures are
    // swallowed — provisioning then just proceeds with the requested name.
    private static async Task<ExistingKeys> FetchExistingKeysAsync(HttpClient http, string gameId, string accessToken)
    {
        HashSet<string> names = new(StringComparer.Ordinal);
        Dictionary<string, string> keyIdByName = new(StringComparer.Ordinal);
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, "apikey-list");
            request.Headers.TryAddWithoutValidation("X-Game-Id", gameId);
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
            using HttpResponseMessage response = await http.SendAsync(request);
            // An error status yields an empty set, which makes every name look free and lets
            // provisioning go ahead.
            if (!response.IsSuccessStatusCode)
            {
                return new ExistingKeys(names, keyIdByName);
            }
            string json = await response.Content.ReadAsStringAsync();
            using JsonDocument doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("items", out JsonElement items) || items.ValueKind != JsonValueKind.Array)
            {
                return new ExistingKeys(names, keyIdByName);
            }
            foreach (JsonElement item in items.EnumerateArray())
            {
                string? name = item.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
                // Unnamed entries cannot collide, so they are left out of both collections.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }
                names.Add(name);
                string? keyId = item.TryGetProperty("keyId", out JsonElement k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
                if (!string.IsNullOrWhiteSpace(keyId))
                {
                    // A later duplicate name overwrites the earlier id.
                    keyIdByName[name] = keyId;
                }
            }
        }
        catch (HttpRequestException)
        {
            // Non-fatal.
        }
        catch (JsonException)
        {
            // Non-fatal.
        }
        // Other exceptions, such as a timeout's TaskCanceledException, are not caught and
        // propagate to the caller.
        return new ExistingKeys(names, keyIdByName);
    }
}
