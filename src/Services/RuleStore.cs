/*
 * Loads the cleaning rules: the user's editable copy at AppPaths.UserRulesFile when one exists and
 * reads, otherwise the built-in rules embedded from Data/rules.json.
 */
using System.Reflection;
using System.Text.Json;
using QuanoNix.Models;

namespace QuanoNix.Services;

public static class RuleStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static bool HasUserOverride => File.Exists(AppPaths.UserRulesFile);

    public static RuleSet Load()
    {
        if (HasUserOverride)
        {
            try
            {
                var user = JsonSerializer.Deserialize<RuleSet>(File.ReadAllText(AppPaths.UserRulesFile), Options);
                if (user != null) return user;
            }
            catch { }
        }
        return LoadBuiltIn();
    }

    private static RuleSet LoadBuiltIn()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuanoNix.Data.rules.json")!;
        return JsonSerializer.Deserialize<RuleSet>(stream, Options) ?? new();
    }

    public static void WriteUserCopy(RuleSet rules)
    {
        AppPaths.Ensure();
        File.WriteAllText(AppPaths.UserRulesFile, JsonSerializer.Serialize(rules, Options));
    }
}
