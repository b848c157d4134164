using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace VelbeTec.Core.Abstractions;

/// <summary>
/// Single source of truth for the function-name naming convention.
///
/// A function <em>name</em> is PascalCase (starts with an uppercase letter followed by up to 30
/// alphanumerics, 1-31 chars total). This type validates such names and converts them to and
/// from their kebab-case form.
/// </summary>
public static partial class FunctionNaming
{
    /// <summary>
    /// Maximum valid kebab-case length (matches Kubernetes Service name limit).
    /// </summary>
    public const int MaxKebabLength = 63;

    /// <summary>
    /// True when <paramref name="value"/> is a valid function name: PascalCase, uppercase first
    /// letter, up to 30 alphanumerics after it (1-31 total).
    /// </summary>
    public static bool IsValidFunctionName(string value) =>
        !string.IsNullOrEmpty(value) && PascalCaseRegex().IsMatch(value);

    /// <summary>
    /// True when <paramref name="value"/> is already kebab-case.
    /// </summary>
    public static bool IsKebabCase(string value) =>
        !string.IsNullOrEmpty(value) && KebabCaseRegex().IsMatch(value);

    /// <summary>
    /// Diagnostic-grade name validation: returns <c>null</c> when the name is valid, or a
    /// human-readable reason describing why the name was rejected.
    /// </summary>
    public static string? ValidateName(string? name)
    {
        // Whitespace-only input is rejected here with its own message, before the pattern check
        // runs.
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Function name is empty.";
        }

        if (!IsValidFunctionName(name))
        {
            return
                $"Function name '{name}' must start with an uppercase letter and contain 1-31 alphanumerics (^[A-Z][A-Za-z0-9]{{0,30}}$).";
        }

        // Conversion can only lengthen the name by adding hyphens, so this check runs after the
        // regex check has already capped it at 31 chars. With at most one hyphen per char after
        // the first, the kebab form stays within 61 chars, under 63.
        var kebab = ToKebabCase(name);
        if (kebab.Length > MaxKebabLength)
        {
            return
                $"Function name '{name}' is too long: kebab-case form '{kebab}' is {kebab.Length} chars (max {MaxKebabLength}).";
        }

        return null;
    }

    /// <summary>
    /// Converts a PascalCase name to kebab-case (lowercase, hyphen-separated).
    /// </summary>
    public static string ToKebabCase(string pascalCase)
    {
        ArgumentException.ThrowIfNullOrEmpty(pascalCase);

        if (!IsValidFunctionName(pascalCase))
        {
            throw new ArgumentException(
                $"Value '{pascalCase}' is not a valid function name. Expected ^[A-Z][A-Za-z0-9]{{0,30}}$.",
                nameof(pascalCase));
        }

        // The extra 8 chars of capacity leave room for a few hyphens without a regrow.
        var result = new System.Text.StringBuilder(pascalCase.Length + 8);
        for (var i = 0; i < pascalCase.Length; i++)
        {
            var current = pascalCase[i];

            if (i > 0 && char.IsUpper(current))
            {
                var previous = pascalCase[i - 1];
                // The '\0' sentinel is neither lower nor upper, so a trailing capital after a
                // capital gets no hyphen.
                var next = i + 1 < pascalCase.Length ? pascalCase[i + 1] : '\0';

                // A hyphen goes before an uppercase letter that follows a lowercase letter or
                // digit, or that ends an acronym run. "HTTPServer" becomes "http-server",
                // "Api2Call" becomes "api2-call", and "ABC" stays "abc" because no lowercase
                // letter follows.
                if (char.IsLower(previous) || char.IsDigit(previous) || (char.IsUpper(previous) && char.IsLower(next)))
                {
                    result.Append('-');
                }
            }

            // The invariant culture keeps the mapping the same under every locale; the Turkish 'I'
            // would otherwise lowercase differently.
            result.Append(char.ToLower(current, CultureInfo.InvariantCulture));
        }

        return result.ToString();
    }

    /// <summary>
    /// Converts kebab-case to PascalCase (each segment's first letter uppercased). Throws on a
    /// value that is not valid kebab-case.
    /// </summary>
    public static string ToPascalCase(string kebabCase)
    {
        ArgumentException.ThrowIfNullOrEmpty(kebabCase);

        // The regex forbids leading, trailing and doubled hyphens, so every segment after a hyphen
        // has a first char to capitalise.
        if (!IsKebabCase(kebabCase))
        {
            throw new ArgumentException(
                $"Value '{kebabCase}' is not valid kebab-case. Expected [a-z][a-z0-9-]*.",
                nameof(kebabCase));
        }

        var result = new System.Text.StringBuilder(kebabCase.Length);
        var capitalizeNext = true;
        foreach (var current in kebabCase)
        {
            if (current == '-')
            {
                capitalizeNext = true;
                continue;
            }

            // Digits pass through char.ToUpper unchanged, so "api-2x" becomes "Api2x". A round
            // trip is not guaranteed: "http-server" comes back as "HttpServer".
            result.Append(capitalizeNext ? char.ToUpper(current, CultureInfo.InvariantCulture) : current);
            capitalizeNext = false;
        }

        return result.ToString();
    }

    // Source-generated regexes shared between validation and conversion.
    //
    // PascalCase: ^[A-Z][A-Za-z0-9]{0,30}$ — uppercase first letter, up to 30 alphanumerics after it
    // (1-31 chars total).
    [GeneratedRegex(@"^[A-Z][A-Za-z0-9]{0,30}$", RegexOptions.CultureInvariant)]
    private static partial Regex PascalCaseRegex();

    // Kebab-case: lowercase first letter, lowercase alphanumeric segments separated by single hyphens.
    [GeneratedRegex(@"^[a-z][a-z0-9]*(-[a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex KebabCaseRegex();
}
