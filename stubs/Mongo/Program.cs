// Starts the in-memory MongoDB stand-in: dotnet run --project stubs/Mongo -- --port 27017
var port = args.Length == 2 && args[0] == "--port" ? int.Parse(args[1]) : 27017;
await using var server = VelbeTec.Stubs.Mongo.MongoStub.Start(port);
Console.WriteLine($"MongoDB stand-in listening on mongodb://127.0.0.1:{server.Port}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
