using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using OblaLin.Core.Servers;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Pages;

/// <summary>
///     En kort oversigt over servernes tilstand for kunden – overvågningen af Windows-servere finder
///     sted løbende, så siden læser bare det, der allerede er indsamlet og vurderet. Serverne bag de
///     overvågede SQL Server-instanser kommer med, så kunden ikke mangler en lige så central
///     oversigt over SQL Server-hostene.
/// </summary>
public partial class WindowsServersPage
{
    /// <summary>
    /// Cascaded only during static server rendering; null in interactive mode, which leaves the
    /// page read-only.
    /// </summary>
    [CascadingParameter]
    private HttpContext? Http { get; set; }

    /// <summary>
    /// Error text from a failed add redirect; rendered as an alert when non-empty.
    /// </summary>
    [SupplyParameterFromQuery(Name = "fejl")]
    public string? Fejl { get; set; }

    /// <summary>
    /// Set to 1 by the redirect after a server is removed, which shows the removal notice.
    /// </summary>
    [SupplyParameterFromQuery(Name = "fjernet")]
    public int? Fjernet { get; set; }

    [Inject]
    private IOptions<WebOptions> Options { get; set; } = null!;

    [Inject]
    private Display Display { get; set; } = null!;

    [Inject]
    private InsightRepository Repository { get; set; } = null!;

    private IReadOnlyList<WindowsServerRow> _servers = Array.Empty<WindowsServerRow>();
    private IReadOnlyList<StoredServerFinding> _findings = Array.Empty<StoredServerFinding>();
    /// <summary>
    /// Keyed by scope type and id; the page looks up ("Server", ServerId).
    /// </summary>
    private IReadOnlyDictionary<(string, int), IReadOnlyDictionary<Core.Findings.Severity, int>> _counts = new Dictionary<(string, int), IReadOnlyDictionary<Core.Findings.Severity, int>>();
    private IReadOnlyDictionary<int, WindowsServerOverview> _overviews = new Dictionary<int, WindowsServerOverview>();
    private IReadOnlyList<string> _paused = Array.Empty<string>();
    private bool _mayChange;

    /// <summary>
    /// A disk forecast at or under this many days is styled as urgent.
    /// </summary>
    private const double ForecastUrgentWithinDays = 30;


    protected override async Task OnInitializedAsync()
    {
        _servers = await Repository.GetWindowsServersAsync();
        // Capped at 500 active findings across all servers and checks.
        _findings = await Repository.GetServerFindingsAsync(null, null, FindingStatus.Active, 500);
        _counts = await Repository.GetServerFindingCountsAsync();
        // Only metrics from the last ten minutes count, so stale readings show as "–".
        _overviews = await Repository.GetWindowsServerOverviewsAsync(DateTimeOffset.UtcNow.AddMinutes(-10));
        // Paused servers and paused synthetic checks are listed together because the findings list
        // excludes both.
        _paused = _servers.Where(s => s.Paused).Select(s => s.Name)
            .Concat((await Repository.GetSyntheticChecksAsync()).Where(c => c.Paused).Select(c => c.Name))
            .ToList();
        _mayChange = Http is not null && InstanceSetup.MayChange(Http.User, Options.Value);
    }
}
