/*
 * Asks the repository for the hub status once, when the layout initializes, and keeps whether that
 * status allows support cases.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;
using OblaLin.Repository;
using OblaLin.Web.Components.Shared;

namespace OblaLin.Web.Components.Layout;

public partial class MainLayout
{
    [Inject] private InsightRepository Repository { get; set; } = null!;
    [Inject] private IOptions<WebOptions> Options { get; set; } = null!;
    private bool _supportAvailable;

    protected override async Task OnInitializedAsync()
    {
        var status = await Repository.GetHubStatusAsync();
        // A null status leaves support unavailable instead of throwing.
        _supportAvailable = status?.AllowsSupportCases ?? false;
    }
}
