using System.Text.Json;

namespace OblaLin.Core.CustomRules;

/// <summary>Indlæser brugerdefinerede regler fra JSON.</summary>
public static class CustomRuleLoader
{
    /// <summary>
    /// Læser en rule-fil: enten ét rule-objekt eller et array. Fejl samles med
    /// filnavn og regel-id, og en regel uden fejl beholdes.
    /// </summary>
    public static CustomRuleLoadResult Parse(string json, string source, string origin)
    {
        var errors = new List<string>();
        List<CustomRuleDefinition> definitions;

        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            var root = document.RootElement;
            // An array root becomes a list and any other root is read as a single rule; a literal
            // JSON null array yields no rules.
            definitions = root.ValueKind == JsonValueKind.Array
                ? JsonSerializer.Deserialize<List<CustomRuleDefinition>>(root, CustomRuleDefinition.Json) ?? []
                : [JsonSerializer.Deserialize<CustomRuleDefinition>(document.RootElement, CustomRuleDefinition.Json)!];
        }
        catch (JsonException ex)
        {
            // Invalid JSON rejects the whole file, so no rule from it is kept even if others in it
            // were well formed.
            return new CustomRuleLoadResult([], [$"{source}: ugyldig JSON: {ex.Message}"]);
        }

        var rules = new List<CustomRuleDefinition>();
        foreach (var rule in definitions)
        {
            if (rule is null)
            {
                errors.Add($"{source}: regel er null og springes over.");
                continue;
            }

            var problems = rule.Validate();
            if (problems.Count > 0)
            {
                errors.AddRange(problems.Select(p => $"{source} ({rule.Id}): {p}"));
                // A rule with validation errors is dropped, and the remaining rules in the same
                // file are still checked.
                continue;
            }

            // Er oprindelsen givet, skal id-præfikset passe til den; ellers
            // afgøres oprindelsen af præfikset.
            if (origin is not null && (origin == "community") != rule.Id.StartsWith("COM-", StringComparison.Ordinal))
            {
                // With an explicit origin the prefix must agree: "community" requires COM-, any
                // other origin forbids it.
                errors.Add($"{source} ({rule.Id}): community-regler har id'er, der starter med COM-, lokale med LOCAL-.");
                continue;
            }

            // Without an origin, COM- ids become "community" and everything else "lokal".
            rules.Add(rule with { Origin = origin ?? (rule.Id.StartsWith("COM-", StringComparison.Ordinal) ? "community" : "lokal") });
        }
        return new CustomRuleLoadResult(rules, errors);
    }

    /// <summary>Indlæser alle *.json i mappen i ordinal rækkefølge.</summary>
    public static CustomRuleLoadResult LoadDirectory(string directory, string origin = "lokal")
    {
        if (!Directory.Exists(directory))
        {
            return new CustomRuleLoadResult([], []);
        }

        var rules = new List<CustomRuleDefinition>();
        var errors = new List<string>();
        // Ordinal ordering keeps the load order the same on every platform, which decides which
        // duplicate id wins in Combine.
        var files = Directory.EnumerateFiles(directory, "*.json")
            .Order(StringComparer.Ordinal);
        foreach (var file in files)
        {
            var result = Parse(File.ReadAllText(file), Path.GetFileName(file), origin);
            rules.AddRange(result.Rules);
            errors.AddRange(result.Errors);
        }
        // Duplicates are resolved across all files, not only within one.
        return Combine(rules, errors);
    }

    /// <summary>
    /// Samler regler fra flere kilder. Ved gentaget id (uden hensyn til store og
    /// små bogstaver) gælder den først definerede; der skrives én fejl pr. id.
    /// </summary>
    public static CustomRuleLoadResult Combine(IEnumerable<CustomRuleDefinition> rules, IEnumerable<string> errors)
    {
        var accepted = new List<CustomRuleDefinition>();
        var problems = errors.ToList();
        // GroupBy keeps first-appearance order, so "Rule-1" then "RULE-1" keeps "Rule-1" and
        // reports "Rule-1 er defineret 2 gange".
        foreach (var duplicates in rules.GroupBy(r => r.Id, StringComparer.OrdinalIgnoreCase))
        {
            accepted.Add(duplicates.First());
            if (duplicates.Count() > 1)
            {
                problems.Add($"{duplicates.Key} er defineret {duplicates.Count()} gange; kun den første bruges.");
            }
        }
        return new CustomRuleLoadResult(accepted, problems);
    }
}
