// Stand-in for a MongoDB server, which no registry here serves: a loopback TCP server speaking the
// wire protocol as MongoDB.Driver sends it, with its data in memory. It answers only what the
// driver sends for ConfigService: the handshake and monitoring (isMaster/hello, over OP_QUERY and
// OP_MSG), find with an equality filter, update with $set and upsert, and endSessions. Any other
// command gets an error reply.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace VelbeTec.Stubs.Mongo;

/// <summary>
/// A loopback TCP server that accepts each connection on its own task and reads 16-byte message
/// headers and their bodies. It parses OP_QUERY or OP_MSG into one command document, runs that
/// command under a lock on the shared collections, and replies with OP_REPLY or OP_MSG to match the
/// request. Data lives in memory in lists keyed by database and collection name, so it is gone once
/// the process ends. Unlike a real server, it keeps no sessions, cursors or indexes.
/// </summary>
public sealed class MongoStub : IAsyncDisposable
{
    private const int OpReply = 1;
    private const int OpQuery = 2004;
    private const int OpMsg = 2013;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<string, List<BsonDocument>> _collections = new();
    private int _nextRequestId;
    private int _nextConnectionId;

    private MongoStub(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Listens on 127.0.0.1; port 0 takes a free one.</summary>
    public static MongoStub Start(int port) => new(port);

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        return ValueTask.CompletedTask;
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = ServeAsync(client, Interlocked.Increment(ref _nextConnectionId));
        }
    }

    private async Task ServeAsync(TcpClient client, int connectionId)
    {
        using var _ = client;
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header, _stop.Token);
                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                var requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                var opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                var body = new byte[length - 16];
                await stream.ReadExactlyAsync(body, _stop.Token);

                var reply = opCode switch
                {
                    OpQuery => Reply(requestId, OpReply, ReplyBody(Run(ReadQuery(body), connectionId))),
                    OpMsg => Reply(requestId, OpMsg, MsgBody(Run(ReadMsg(body), connectionId))),
                    _ => throw new InvalidDataException($"Unsupported opCode {opCode}"),
                };
                await stream.WriteAsync(reply, _stop.Token);
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or OperationCanceledException or InvalidDataException)
        {
            // The driver closed the connection, or sent what this stand-in does not speak.
        }
    }

    /// <summary>OP_QUERY: flags, collection name, skip, return count, then the command.</summary>
    private static BsonDocument ReadQuery(byte[] body)
    {
        var nameEnd = Array.IndexOf(body, (byte)0, 4);
        return ReadDocument(body, nameEnd + 1 + 8, out _);
    }

    /// <summary>
    /// OP_MSG: flag bits, then sections. A kind 0 section is the command; a kind 1 section is a
    /// document sequence, which joins the command as an array under its identifier.
    /// </summary>
    private static BsonDocument ReadMsg(byte[] body)
    {
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
        var end = body.Length - ((flags & 1) != 0 ? 4 : 0);
        BsonDocument? command = null;
        var sequences = new List<(string Name, BsonArray Docs)>();
        for (var pos = 4; pos < end;)
        {
            var kind = body[pos++];
            if (kind == 0)
            {
                command = ReadDocument(body, pos, out var size);
                pos += size;
                continue;
            }
            var sectionEnd = pos + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
            var nameEnd = Array.IndexOf(body, (byte)0, pos + 4);
            var docs = new BsonArray();
            for (var at = nameEnd + 1; at < sectionEnd;)
            {
                docs.Add(ReadDocument(body, at, out var size));
                at += size;
            }
            sequences.Add((Encoding.UTF8.GetString(body, pos + 4, nameEnd - pos - 4), docs));
            pos = sectionEnd;
        }
        command ??= [];
        foreach (var (name, docs) in sequences) command[name] = docs;
        return command;
    }

    private static BsonDocument ReadDocument(byte[] buffer, int offset, out int size)
    {
        size = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset));
        return BsonSerializer.Deserialize<BsonDocument>(buffer.AsSpan(offset, size).ToArray());
    }

    private BsonDocument Run(BsonDocument command, int connectionId)
    {
        var name = command.ElementCount > 0 ? command.GetElement(0).Name : string.Empty;
        var db = command.GetValue("$db", "admin").AsString;
        lock (_collections)
        {
            return name switch
            {
                "isMaster" or "ismaster" or "hello" => new BsonDocument
                {
                    { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48_000_000 },
                    { "maxWriteBatchSize", 100_000 }, { "localTime", DateTime.UtcNow },
                    { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connectionId },
                    { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }, { "ok", 1.0 },
                },
                "find" => Find(db, command),
                "update" => Update(db, command),
                "endSessions" => new BsonDocument("ok", 1.0),
                _ => new BsonDocument { { "ok", 0.0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 }, { "codeName", "CommandNotFound" } },
            };
        }
    }

    private BsonDocument Find(string db, BsonDocument command)
    {
        var collection = command["find"].AsString;
        var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
        var limit = command.GetValue("limit", 0).ToInt32();
        // Only equality filters and limit are applied. A real server also honours sort, skip,
        // projection and batchSize, and evaluates operators such as $gt, which are compared here
        // as literal embedded documents. It also returns a live cursor id when results exceed the
        // first batch, whereas this stub puts every match in firstBatch with id 0.
        var found = Documents(db, collection).Where(d => Matches(d, filter));
        if (limit > 0) found = found.Take(limit);
        return new BsonDocument
        {
            { "cursor", new BsonDocument { { "firstBatch", new BsonArray(found.Select(d => d.DeepClone())) }, { "id", 0L }, { "ns", $"{db}.{collection}" } } },
            { "ok", 1.0 },
        };
    }

    private BsonDocument Update(string db, BsonDocument command)
    {
        var documents = Documents(db, command["update"].AsString);
        int matched = 0, modified = 0;
        var upserted = new BsonArray();
        var updates = command["updates"].AsBsonArray;
        for (var i = 0; i < updates.Count; i++)
        {
            var update = updates[i].AsBsonDocument;
            var filter = update["q"].AsBsonDocument;
            // Only $set is applied. A real server also runs the other update operators and treats
            // a document without operators as a replacement; this stub ignores both.
            var set = update["u"].AsBsonDocument.GetValue("$set", new BsonDocument()).AsBsonDocument;
            var targets = documents.Where(d => Matches(d, filter)).ToList();
            if (!update.GetValue("multi", false).ToBoolean()) targets = targets.Take(1).ToList();

            if (targets.Count == 0 && update.GetValue("upsert", false).ToBoolean())
            {
                // The new document takes the filter's equality fields, _id among them.
                var created = new BsonDocument(filter.Where(e => !e.Name.StartsWith('$')));
                if (!created.Contains("_id")) created.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                created.Merge(set, overwriteExistingElements: true);
                documents.Add(created);
                upserted.Add(new BsonDocument { { "index", i }, { "_id", created["_id"] } });
                continue;
            }

            foreach (var target in targets)
            {
                matched++;
                if (set.Any(e => !target.Contains(e.Name) || target[e.Name] != e.Value)) modified++;
                target.Merge(set, overwriteExistingElements: true);
            }
        }

        var reply = new BsonDocument { { "n", matched + upserted.Count }, { "nModified", modified } };
        if (upserted.Count > 0) reply["upserted"] = upserted;
        reply["ok"] = 1.0;
        return reply;
    }

    private List<BsonDocument> Documents(string db, string collection)
    {
        var key = $"{db}.{collection}";
        return _collections.TryGetValue(key, out var docs) ? docs : _collections[key] = [];
    }

    /// <summary>Equality on each field of the filter, the only kind of filter ConfigService sends.</summary>
    private static bool Matches(BsonDocument document, BsonDocument filter) =>
        filter.All(e => document.TryGetValue(e.Name, out var value) && value == e.Value);

    private static byte[] ReplyBody(BsonDocument document)
    {
        var bytes = document.ToBson();
        var body = new byte[20 + bytes.Length];
        // responseFlags 0, cursorID 0, startingFrom 0, numberReturned 1, then the document.
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(16), 1);
        bytes.CopyTo(body, 20);
        return body;
    }

    private static byte[] MsgBody(BsonDocument document)
    {
        var bytes = document.ToBson();
        var body = new byte[5 + bytes.Length];
        // flagBits 0, then one kind 0 section.
        bytes.CopyTo(body, 5);
        return body;
    }

    private byte[] Reply(int responseTo, int opCode, byte[] body)
    {
        var message = new byte[16 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref _nextRequestId));
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
        body.CopyTo(message, 16);
        return message;
    }
}
