// The function handlers of VelbeTec.Core.FaaS hosted over FaasGateway; FaaS:GatewayUrl in
// appsettings.json names the gateway: dotnet run --project examples/FaaS -- --urls http://127.0.0.1:5090
VelbeTec.Examples.FaaS.FaasExample.Build(args).Run();
