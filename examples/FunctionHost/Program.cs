// Serves one published function as the function runtime does:
//   dotnet run --project examples/FunctionHost -- <Function.X.dll> --urls http://127.0.0.1:5080
if (args.Length == 0 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("usage: FunctionHost <published function assembly> [--urls http://127.0.0.1:5080]");
    return 1;
}

VelbeTec.Examples.FunctionHost.FunctionHost.Build(args[0], args[1..]).Run();
return 0;
