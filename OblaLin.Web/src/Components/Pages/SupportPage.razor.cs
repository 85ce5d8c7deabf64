/*
 * Declares two nullable fields on the SupportPage partial class; both start as null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Pages;

public partial class SupportPage
{
    private HubStatusRow? _hub;
    private StoredFinding? _finding;
}
