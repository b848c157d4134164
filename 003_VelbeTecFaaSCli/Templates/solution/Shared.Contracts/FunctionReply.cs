namespace SOLUTION_NAME.Shared.Contracts;

/// <summary>
/// A reply shape the solution's functions and their callers share.
/// </summary>
public sealed record FunctionReply(string Function, string Received);
