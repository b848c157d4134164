// Stand-in for the VelbeTec gateway and its backend functions, which are a game's server and not
// part of this repository. Starts the in-memory stand-in: dotnet run --project stubs/Gateway -- --urls http://127.0.0.1:8080
VelbeTec.Stubs.Gateway.GatewayStub.Build(args).Run();
