using OblaLin.Core.Findings;
using OblaLin.Core.Instances;

namespace OblaLin.Rules.Engine;

/// <summary>
/// Base class for regler, der skal udtrykkes som kode frem for data: forhold, der
/// afhænger af instansen (hvilken schedule, hvilken undtagelse), og alt der kræver handling i
/// flere trin. Trivielle sammenligninger af en enkelt værdi hører hjemme i en deklarativ
/// <c>builtin-rules.json</c>-post, ikke som en klasse.
/// </summary>
public abstract class Rule : IRule
{
    public abstract string Id { get; }
    public abstract string Title { get; }

    /// <summary>
    /// Kapabiliteter der kræves for at målingen kan udføres. Manglende kapabiliteter giver
    /// outcome <see cref="RuleOutcome.NotApplicable"/> eller <see cref="RuleOutcome.NotMeasurable"/>
    /// - ikke en finding og heller ikke et pass.
    /// </summary>
    public virtual IReadOnlyCollection<Capability> RequiredCapabilities => [];

    /// <summary>
    /// Tekst til <see cref="RuleOutcome.ManualCheck"/>: hvad brugeren selv kan tjekke når
    /// målingen ikke kan udføres. Kun til målinger der ikke på nogen måde kan automatiseres -
    /// når målingen kan udføres, skal den det. <see langword="null"/> = ingen manuel vej; og
    /// rammer en begrundelse udenfor målets kontrol (Azure, en retlig afklaring) bliver
    /// manglen til <see cref="RuleOutcome.NotApplicable"/> uanset dette felt.
    /// </summary>
    public virtual string? ManualCheck => null;

    /// <summary>
    /// Called only after the engine has confirmed every required capability is present; any
    /// exception thrown here becomes an Error result, and a DataUnavailableException becomes
    /// NotApplicable or NotMeasurable.
    /// </summary>
    public abstract RuleEvaluation Evaluate(RuleContext context);

    /// <summary>
    /// RuleId is always taken from Id, so findings cannot claim another rule; a null evidence
    /// sequence becomes an empty list.
    /// </summary>
    protected Finding CreateFinding(
        Severity severity,
        string title,
        string explanation,
        string recommendation,
        IEnumerable<Evidence>? evidence = null,
        string? subject = null,
        string? fixScript = null,
        params Reference[] references) => new()
        {
            RuleId = Id,
            Severity = severity,
            Title = title,
            Subject = subject,
            Explanation = explanation,
            Recommendation = recommendation,
            Evidence = evidence?.ToList() ?? [],
            FixScript = fixScript,
            References = references
        };

    /// <summary>Samler findene til et <see cref="RuleEvaluation"/>; tom liste = pass.</summary>
    protected static RuleEvaluation Result(IEnumerable<Finding> findings)
    {
        // Materialised once so a lazy sequence is not enumerated twice, and because Found rejects
        // an empty array.
        var list = findings.ToArray();
        return list.Length == 0 ? RuleEvaluation.Passed() : RuleEvaluation.Found(list);
    }

    protected static Evidence Evidence(string name, string value, bool sensitive = false) => new(name, value, sensitive);
}

/// <summary>Byggeklodser til regel-implementationer (dato- og talformat m.m.).</summary>
internal static class Format
{
    /// <summary>Tal med dansk tusindtalsseparator og det angivne antal decimaler.</summary>
    public static string Number(double value, int decimals = 0) =>
        value.ToString($"N{decimals}", Danish);

    public static string Number(long value) => value.ToString("N0", Danish);

    /// <summary>
    /// A null date prints "aldrig"; dates use invariant culture so the format does not follow the
    /// machine locale.
    /// </summary>
    public static string Date(DateTime? value) =>
        value is { } d ? d.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "aldrig";

    /// <summary>
    /// Switches unit at two of the next larger unit, so 47 hours reads "47 timer" while 49 hours
    /// reads "2 dage"; N0 rounds, so 36 hours reads "36 timer".
    /// </summary>
    public static string Age(TimeSpan age) =>
        age.TotalDays >= 2 ? $"{Number(age.TotalDays)} dage"
        : age.TotalHours >= 2 ? $"{Number(age.TotalHours)} timer"
        : $"{Number(age.TotalMinutes)} minutter";

    private static readonly System.Globalization.CultureInfo Danish = System.Globalization.CultureInfo.GetCultureInfo("da-DK");
}

/// <summary>Reference til Microsoft Learn.</summary>
internal static class Docs
{
    /// <summary>
    /// The path is appended as-is after "sql/", so it must not begin with a slash.
    /// </summary>
    public static Reference Learn(string title, string path) =>
        new(title, new Uri("https://learn.microsoft.com/sql/" + path));
}
