// The naming rules for each name given: dotnet run --project examples/Naming -- FunctionDeploy auth-eos
using VelbeTec.FaaS.Naming;

foreach (var name in args)
{
    if (FunctionNaming.IsKebabCase(name))
        Console.WriteLine($"{name}: kebab-case of {FunctionNaming.ToPascalCase(name)}");
    else if (FunctionNaming.ValidateName(name) is { } error)
        Console.WriteLine($"{name}: {error}");
    else
        Console.WriteLine($"{name}: valid, kebab-case {FunctionNaming.ToKebabCase(name)}");
    Console.WriteLine($"  internal function: {InternalFunctions.IsInternalName(name)}");
}
