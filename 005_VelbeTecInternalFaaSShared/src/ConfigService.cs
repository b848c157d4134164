/*
 * Reads and writes one configuration document per game, kept under the fixed id "main" in a
 * collection named from the game id plus "_config". GetConfigAsync returns that document, or null
 * when it does not exist. SetConfigAsync sets each supplied field on it and creates the document
 * by upsert if it is missing.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace VelbeTec.Internal.FaaS.Shared;

public static class ConfigService
{
    private const string ConfigDocumentId = "main";

    public static async Task<BsonDocument?> GetConfigAsync(
        IMongoDatabase database,
        string gameId)
    {
        var collection = database.GetCollection<BsonDocument>($"{gameId}_config");
        var filter = Builders<BsonDocument>.Filter.Eq("_id", ConfigDocumentId);
        return await collection.Find(filter).FirstOrDefaultAsync().ConfigureAwait(false);
    }

    public static async Task SetConfigAsync(
        IMongoDatabase database,
        string gameId,
        Dictionary<string, string?> fields)
    {
        var collection = database.GetCollection<BsonDocument>($"{gameId}_config");
        var filter = Builders<BsonDocument>.Filter.Eq("_id", ConfigDocumentId);
        var updates = new List<UpdateDefinition<BsonDocument>>();
        foreach (var (key, value) in fields)
        {
            // A null value is written as a BSON null, so the field stays on the document rather
            // than being removed.
            updates.Add(Builders<BsonDocument>.Update.Set(key, value));
        }
        var update = Builders<BsonDocument>.Update.Combine(updates);
        // On insert, the upsert takes "_id" from the equality filter, so a new document gets the
        // same fixed id.
        await collection.UpdateOneAsync(filter, update, new UpdateOptions { IsUpsert = true }).ConfigureAwait(false);
    }
}
