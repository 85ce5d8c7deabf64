/*
 * Holds code-behind state for two Blazor pages. Each page binds an optional instance value from
 * the query string, gets the repository and Display by injection, and keeps a list of instance
 * views that starts empty. The number-sequence page also turns a sequence's boolean settings into
 * one label text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OblaLin.Core.DynamicsAx;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Pages;

/// <summary>The monitored databases OblaLin recognizes as Microsoft Dynamics AX, with version,
/// schema, companies and read access.</summary>
public partial class AxDatabasesPage
{
    [SupplyParameterFromQuery] public string? Instans { get; set; }
    [Inject] private InsightRepository Repository { get; set; } = default!;
    [Inject] private Display Display { get; set; } = default!;

    private IReadOnlyList<AxInstanceView> _views = Array.Empty<AxInstanceView>();
}

/// <summary>Number-sequence usage, with the own-history forecast and the thresholds SQLI-AX-005–008 use.</summary>
public partial class AxNumberSequencesPage
{
    [SupplyParameterFromQuery] public string? Instans { get; set; }
    [Inject] private InsightRepository Repository { get; set; } = default!;
    [Inject] private Display Display { get; set; } = default!;

    private IReadOnlyList<AxInstanceView> _views = Array.Empty<AxInstanceView>();

    /// <summary>
    /// Joins the labels of the set flags in a fixed order and drops the nulls. For example, Blocked
    /// with Referenced true plus Continuous gives "spærret men i brug, kontinuerlig". If no flag is
    /// set, the result is an empty string.
    /// </summary>
    private static string Flags(AxNumberSequence s) =>
        string.Join(", ", new[]
        {
            s.Blocked ? "spærret" + (s.Referenced == true ? " men i brug" : "") : null,
            s.Continuous ? "kontinuerlig" : null,
            s.Manual ? "manuel" : null,
            s.Cyclic ? "cyklisk" : null,
            s.FormatTooShort ? "format for kort" : null,
        }.Where(f => f is not null));
}
