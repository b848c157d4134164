/*
 * Validates function names against a Pascal-case pattern and converts them to and from a lowercase
 * hyphenated (kebab) form. ValidateName and ToKebabCase both gate on IsValidFunctionName, and
 * ToPascalCase gates on IsKebabCase, so each conversion only sees input its regex accepts.
 * ValidateName reports problems as a message string, while the converters throw ArgumentException.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace VelbeTec.FaaS.Naming;

public static partial class FunctionNaming
{
    /// <summary>
    /// Upper bound on the kebab form's length, which ValidateName checks after converting the name.
    /// </summary>
    public const int MaxKebabLength = 63;

    public static bool IsValidFunctionName(string value) =>
        !string.IsNullOrEmpty(value) && PascalCaseRegex().IsMatch(value);

    public static bool IsKebabCase(string value) =>
        !string.IsNullOrEmpty(value) && KebabCaseRegex().IsMatch(value);

    /// <summary>
    /// Returns null when the name passes, otherwise a message; the whitespace check runs first so
    /// blank input gets its own message instead of the pattern message.
    /// </summary>
    public static string ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Function name is empty.";
        if (!IsValidFunctionName(name))
            return $"Function name '{name}' must start with an uppercase letter and contain 1-31 alphanumerics (^[A-Z][A-Za-z0-9]{{0,30}}$).";

        var kebab = ToKebabCase(name);
        if (kebab.Length > MaxKebabLength)
            return $"Function name '{name}' is too long: kebab-case form '{kebab}' is {kebab.Length} chars (max {MaxKebabLength}).";

        return null;
    }

    public static string ToKebabCase(string pascalCase)
    {
        ArgumentException.ThrowIfNullOrEmpty(pascalCase);
        if (!IsValidFunctionName(pascalCase))
            throw new ArgumentException(
                $"Value '{pascalCase}' is not a valid function name. Expected ^[A-Z][A-Za-z0-9]{{0,30}}$.",
                nameof(pascalCase));

        var sb = new StringBuilder(pascalCase.Length + 8);
        for (var i = 0; i < pascalCase.Length; i++)
        {
            var c = pascalCase[i];
            // A hyphen goes before an uppercase letter that follows a lowercase letter or a digit,
            // or that ends a capital run and starts a word: 'DataGetAll' gives 'data-get-all',
            // 'Auth2Fa' gives 'auth2-fa', and 'HTTPServer' gives 'http-server'.
            if (i > 0 && char.IsUpper(c))
            {
                var prev = pascalCase[i - 1];
                var next = i + 1 < pascalCase.Length ? pascalCase[i + 1] : '\0';
                if (char.IsLower(prev) || char.IsDigit(prev) ||
                    (char.IsUpper(prev) && char.IsLower(next)))
                {
                    sb.Append('-');
                }
            }
            sb.Append(char.ToLower(c, System.Globalization.CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    public static string ToPascalCase(string kebabCase)
    {
        ArgumentException.ThrowIfNullOrEmpty(kebabCase);
        if (!IsKebabCase(kebabCase))
            throw new ArgumentException(
                $"Value '{kebabCase}' is not valid kebab-case. Expected [a-z][a-z0-9-]*.",
                nameof(kebabCase));

        var sb = new StringBuilder(kebabCase.Length);
        // Each hyphen is dropped and capitalizes the next char, so 'data-get-all' gives
        // 'DataGetAll', but 'http-server' gives 'HttpServer', meaning capital runs don't survive a
        // round trip.
        var capitalizeNext = true;
        foreach (var c in kebabCase)
        {
            if (c == '-')
            {
                capitalizeNext = true;
                continue;
            }
            sb.Append(capitalizeNext
                ? char.ToUpper(c, System.Globalization.CultureInfo.InvariantCulture)
                : c);
            capitalizeNext = false;
        }
        return sb.ToString();
    }

    [GeneratedRegex("^[A-Z][A-Za-z0-9]{0,30}$", RegexOptions.CultureInvariant)]
    private static partial Regex PascalCaseRegex();

    [GeneratedRegex("^[a-z][a-z0-9]*(-[a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex KebabCaseRegex();
}
