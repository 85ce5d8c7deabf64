using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Pages;

/// <summary>
/// Syntetiske tjek: agenten udfører dem med jævne mellemrum. Fund for et tjek tælles med Check som måltype.
/// </summary>
public partial class SyntheticChecksPage : ComponentBase
{
    private bool _mayChange;

    /// <summary>
    /// Starts empty so the markup can count and loop before the repository calls finish.
    /// </summary>
    private IReadOnlyList<SyntheticCheckRow> _checks = Array.Empty<SyntheticCheckRow>();

    /// <remarks>
    /// Servererne vælges i formen.
    /// </remarks>
    private IReadOnlyList<WindowsServerRow> _servers = Array.Empty<WindowsServerRow>();

    /// <summary>
    /// Antal fund pr. alvorlighed for hvert mål. Har et tjek ingen fund, viser mærket ingen alvorlighed.
    /// </summary>
    private IReadOnlyDictionary<(string TargetKind, int TargetId), IReadOnlyDictionary<OblaLin.Core.Findings.Severity, int>> _counts =
        new Dictionary<(string, int), IReadOnlyDictionary<OblaLin.Core.Findings.Severity, int>>();

    [CascadingParameter]
    private HttpContext? Http { get; set; }

    /// <summary>
    /// A non-empty value is shown as an alert on the page.
    /// </summary>
    [SupplyParameterFromQuery(Name = "fejl")]
    public string? Fejl { get; set; }

    /// <summary>
    /// Only the value 1 shows the removal notice.
    /// </summary>
    [SupplyParameterFromQuery(Name = "fjernet")]
    public int? Fjernet { get; set; }

    [Inject]
    private IOptions<WebOptions> Options { get; set; } = default!;

    [Inject]
    private Display Display { get; set; } = default!;

    [Inject]
    private InsightRepository Repository { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // The three loads run one after another, so the page waits for all of them in turn.
        _checks = await Repository.GetSyntheticChecksAsync();
        _servers = await Repository.GetWindowsServersAsync();
        // Counts are keyed by ("Check", CheckId); a check missing from the map shows a badge
        // without severity.
        _counts = await Repository.GetServerFindingCountsAsync();

        // Without an HttpContext, as in interactive rendering, the page stays read-only and the
        // add form is never rendered.
        _mayChange = Http is not null && InstanceSetup.MayChange(Http.User, Options.Value);
    }
}
