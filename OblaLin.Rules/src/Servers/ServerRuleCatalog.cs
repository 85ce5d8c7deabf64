namespace OblaLin.Rules.Servers;

/// <summary>Id and title of the server and synthetic-check rules, for the rule list.</summary>
public static class ServerRuleCatalog
{
    public static IReadOnlyList<(string Id, string Title)> All { get; } =
    [
        .. WindowsServerRules.Create().Select(r => (r.Id, r.Title)),
        .. SyntheticCheckRules.Create().Select(r => (r.Id, r.Title))
    ];
}
