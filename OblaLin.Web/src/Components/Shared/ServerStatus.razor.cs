/*
 * Picks a single status badge for a Windows server by testing conditions in a fixed order and
 * returning at the first match. The tests run from paused, to not yet seen by the agent, to
 * unreachable, to some measurement areas failing, and otherwise to monitored. The order decides
 * precedence, so a paused server shows as paused even when it is unreachable.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OblaLin.Core.Servers;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Shared;

/// <summary>Serverens livstegn: overvåges, delvist målbar eller kan ikke læses.</summary>
public class ServerStatus : ComponentBase
{
    [Parameter, EditorRequired] public WindowsServerRow Server { get; set; } = null!;

    [Inject] private Display Display { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Server.Paused)
        {
            builder.AddMarkupContent(0, "<span class=\"badge sev-medium\">På pause</span>");
            return;
        }

        // With neither a contact time nor an error time recorded, the agent has not yet reached
        // the server.
        if (Server.LastContactAt is null && Server.LastErrorAt is null)
        {
            builder.AddMarkupContent(1, "<span class=\"badge sev-info\" title=\"Agenten har ikke set serveren endnu\">Venter på agenten</span>");
            return;
        }

        if (!Server.Reachable)
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "badge sev-critical");
            // The last error text becomes the tooltip.
            builder.AddAttribute(4, "title", Server.LastError);
            builder.AddMarkupContent(5, "Kan ikke læses");
            builder.CloseElement();
            return;
        }

        if (Server.Areas.Any(a => !a.Ok))
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "badge sev-medium");
            // The hover text lists the failing areas by display name, joined with " · ".
            builder.AddAttribute(8, "title", string.Join(" · ", Server.Areas.Where(a => !a.Ok).Select(a => ServerArea.Display(a.Area))));
            builder.AddMarkupContent(9, "Delvist målbar");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "badge sev-ok");
        builder.AddAttribute(12, "title", "Senest læst " + Display.Time(Server.LastContactAt));
        builder.AddMarkupContent(13, "Overvåges");
        builder.CloseElement();
    }
}
