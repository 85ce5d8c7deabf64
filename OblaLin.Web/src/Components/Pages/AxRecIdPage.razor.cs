/*
 * Code-behind state for the RecId page: an optional query-string instance value plus the injected
 * repository and Display.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OblaLin.Core.DynamicsAx;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Pages;

/// <summary>Per-table RecId usage against the RecId limit, with the own-history forecast.</summary>
public partial class AxRecIdPage
{
    [SupplyParameterFromQuery] public string? Instans { get; set; }
    [Inject] private InsightRepository Repository { get; set; } = default!;
    [Inject] private Display Display { get; set; } = default!;

    /// <summary>
    /// Starts as an empty array, not null, so reading it before it is filled yields no instances.
    /// </summary>
    private IReadOnlyList<AxInstanceView> _views = Array.Empty<AxInstanceView>();
}
