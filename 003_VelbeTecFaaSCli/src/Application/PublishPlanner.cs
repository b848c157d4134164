namespace VelbeTec.FaaS.Cli.Application;

internal static class PublishPlanner
{
    internal enum ActionKind { Deploy, Update }

    internal sealed record PublishAction(SolutionProjects.FunctionProject Project, ActionKind Kind);

    /// <summary>
    /// A project not yet deployed is a deploy, a deployed one an update (names match
    /// case-sensitively, as the gateway's do). onlyNew keeps the deploys, onlyExisting the updates.
    /// </summary>
    internal static IReadOnlyList<PublishAction> Build(
        IReadOnlyList<SolutionProjects.FunctionProject> projects,
        IReadOnlySet<string> deployedNames,
        bool onlyNew,
        bool onlyExisting) =>
        projects
            .Select(p => new PublishAction(p, deployedNames.Contains(p.PascalName) ? ActionKind.Update : ActionKind.Deploy))
            .Where(a => !(onlyNew && a.Kind != ActionKind.Deploy) && !(onlyExisting && a.Kind != ActionKind.Update))
            .ToList();
}
