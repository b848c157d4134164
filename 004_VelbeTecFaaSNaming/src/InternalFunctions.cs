/*
 * Derives the set of reserved internal function names from the InternalFunction enum, converting
 * each member name to kebab form once at type initialization, and tests candidate names in either
 * form against that set, ignoring case.
 */
namespace VelbeTec.FaaS.Naming;

public enum InternalFunction
{
    AuthEos,
    AuthSteam,
    AuthDebug,
    AuthApikey,
    AuthRefresh,
    AuthValidate,
    ConfigSet,
    ApikeyProvision,
    ApikeyRevoke,
    ApikeyList,
    DataCount,
    DataGet,
    DataGetAll,
    DataUpsert,
    DataDelete,
    DataDeleteAll,
    FunctionList,
    FunctionDelete,
    FunctionDeploy,
    FunctionUpdate,
    FunctionLogs,
    FunctionJobStatus,
}

public static class InternalFunctions
{
    // Kebab-case names derived from the enum — single source of truth.
    private static readonly HashSet<string> KebabNames = Enum.GetValues<InternalFunction>()
        .Select(f => FunctionNaming.ToKebabCase(f.ToString()))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    public static bool Contains(string kebabName) => KebabNames.Contains(kebabName);

    /// <summary>
    /// Kebab input is looked up directly, Pascal input such as 'DataGet' is converted to 'data-get'
    /// first, and anything matching neither pattern returns false.
    /// </summary>
    public static bool IsInternalName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        if (FunctionNaming.IsKebabCase(name)) return KebabNames.Contains(name);
        return FunctionNaming.IsValidFunctionName(name)
            && KebabNames.Contains(FunctionNaming.ToKebabCase(name));
    }
}
