/*
 * Describes customer-specific rules, checks each definition and collects every problem it finds,
 * and fills message templates from result rows using `{column}` placeholders. It also provides the
 * JSON options for reading rule definitions and a catalog that holds the loaded rules as one list,
 * which is swapped out as a whole.
 */
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace OblaLin.Core.CustomRules;

/// <summary>Reference der følger fundet med.</summary>
public sealed record CustomRuleReference(string Title, Uri Url);

/// <summary>
/// En kundespecifik regel, læst fra fil.
/// </summary>
public sealed partial record CustomRuleDefinition
{
    public const int MaxRowsPerRule = 100;

    public required string Id { get; init; }
    public required string Title { get; init; }
    public required Severity Severity { get; init; }
    public CustomRuleScope Scope { get; init; }
    public required string Query { get; init; }
    public string MinimumVersion { get; init; } = "9.0";
    public string? Subject { get; init; }
    public required string FindingTitle { get; init; }
    public required string Explanation { get; init; }
    public required string Recommendation { get; init; }
    public IReadOnlyList<string>? Evidence { get; init; }
    public IReadOnlyList<string> SensitiveColumns { get; init; } = [];
    public IReadOnlyList<CustomRuleReference> References { get; init; } = [];
    public string? Author { get; init; }
    public bool DynamicsAx { get; init; }

    /// <summary>
    /// The serializer skips this property, so the value never comes from the file; it stays "lokal"
    /// unless code sets it through init.
    /// </summary>
    [JsonIgnore]
    public string Origin { get; init; } = "lokal";

    /// <summary><c>minimumVersion</c>-formen: major.minor med valgfri patch.</summary>
    [JsonIgnore]
    public SqlServerVersion MinimumSqlVersion => SqlServerVersion.Parse(MinimumVersion.Count(c => c == '.') >= 2 ? MinimumVersion : MinimumVersion + ".0.0");

    /// <summary>
    /// Gathers every problem rather than stopping at the first one; an empty list means the rule
    /// passed.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        // A null Id is checked as an empty string, so it fails. "LOCAL-SEC-001" matches, but
        // "LOCAL-SEC-1" does not because exactly three digits are required.
        if (!IdPattern().IsMatch(Id ?? string.Empty))
            errors.Add($"Id '{Id}' skal have formen COM-OMRÅDE-123 (community) eller LOCAL-OMRÅDE-123 (lokal), fx LOCAL-SEC-001.");
        foreach (var (name, value) in new (string, string)[]
        {
            ("title", Title), ("query", Query), ("findingTitle", FindingTitle), ("explanation", Explanation), ("recommendation", Recommendation),
        })
        {
            if (string.IsNullOrWhiteSpace(value)) errors.Add($"'{name}' mangler.");
        }
        // Reading the property forces the version parse; only a FormatException becomes an error
        // message.
        try { _ = MinimumSqlVersion; }
        catch (FormatException) { errors.Add($"minimumVersion '{MinimumVersion}' er ikke en version som 11.0."); }
        if (DynamicsAx && Scope != CustomRuleScope.Database) errors.Add("dynamicsAx kræver scope Database.");
        // Query checks run only on a non-blank query, because a blank one is already reported as
        // missing.
        if (!string.IsNullOrWhiteSpace(Query)) errors.AddRange(QueryProblems(Query));
        return errors;
    }

    public static IEnumerable<string> QueryProblems(string query) => ReadOnlyQuery.Problems(query);

    /// <summary>De Id'er der må bruges — COM eller LOCAL som organisationsområde.</summary>
    [GeneratedRegex(@"^(COM|LOCAL)-[A-Z]{2,10}-[0-9]{3}$")]
    private static partial Regex IdPattern();

    /// <summary>
    /// Placeholder names may contain letters, digits, underscores and spaces.
    /// </summary>
    [GeneratedRegex(@"\{([A-Za-z0-9_ ]+)\}")]
    private static partial Regex Placeholder();

    /// <summary><c>{kolonne}</c> ud fra rækken. Ukendte {} står som de er.</summary>
    public static string Fill(string template, IReadOnlyDictionary<string, string?> row)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(row);
        // With the template "Login {name} on {db}" and a row holding only name="sa", the result is
        // "Login sa on {db}". A null value becomes "(null)", and key matching follows the
        // dictionary's own comparer.
        return Placeholder().Replace(template, m => row.TryGetValue(m.Groups[1].Value, out var value) ? value ?? "(null)" : m.Value);
    }

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names; enums are read as strings.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}

/// <summary>
/// De indlæste regler. Tom som udgangspunkt; <see cref="Replace"/> bytter hele listen ud på én gang.
/// </summary>
public sealed class CustomRuleCatalog
{
    /// <summary>
    /// Volatile, so readers on other threads see the list that Replace set; readers keep whichever
    /// list they already fetched.
    /// </summary>
    private volatile IReadOnlyList<CustomRuleDefinition> _rules = [];
    public IReadOnlyList<CustomRuleDefinition> Rules => _rules;

    /// <summary>
    /// Null is rejected; passing an empty list clears the catalog.
    /// </summary>
    public void Replace(IReadOnlyList<CustomRuleDefinition> rules) => _rules = rules ?? throw new ArgumentNullException(nameof(rules));
}

/// <summary>Reglerne der blev indlæst, og fejlene ved det der ikke kunne læses.</summary>
public sealed record CustomRuleLoadResult(IReadOnlyList<CustomRuleDefinition> Rules, IReadOnlyList<string> Errors);
