namespace SOLUTION_NAME.Shared.Entities;

/// <summary>
/// An entity every function of the solution can store and read.
/// </summary>
public sealed class PlayerProfile
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
