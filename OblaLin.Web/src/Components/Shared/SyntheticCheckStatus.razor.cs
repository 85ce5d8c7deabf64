/*
 * Renders one badge for a check's current state, using the first condition that holds in a fixed
 * order: paused, secret error, never run, last run succeeded, otherwise failing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace OblaLin.Web.Components.Shared;

// Nuværende status for en syntetisk overvågning: om seneste kørsel
// lykkedes, og hvor mange gange i træk den har fejlet.
public class CheckStatus : Microsoft.AspNetCore.Components.ComponentBase
{
    [Parameter, EditorRequired] public OblaLin.Repository.SyntheticCheckRow Check { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    {
        // Order sets priority: a paused check with a secret error still shows only the pause
        // badge.
        if (Check.Paused)
        {
            __builder.AddMarkupContent(0, "<span class=\"badge sev-medium\">På pause</span>");
            return;
        }
        
        if (Check.SecretError is { } error)
        {
            __builder.OpenElement(1, "span");
            __builder.AddAttribute(2, "class", "badge sev-critical");
            // The stored error text becomes a tooltip, while the badge itself shows a fixed
            // message.
            __builder.AddAttribute(3, "title", error);
            __builder.AddContent(4, "Adgangskode skal indtastes igen");
            __builder.CloseElement();
            return;
        }

        // Null LastSuccess means no result yet, so it is tested before the true check.
        if (Check.LastSuccess is null)
        {
            __builder.AddMarkupContent(5, "<span class=\"badge sev-info\">Ikke kørt endnu</span>");
            return;
        }

        if (Check.LastSuccess == true)
        {
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "badge sev-ok");
            __builder.AddAttribute(8, "title", Check.LastMessage);
            __builder.AddContent(9, "OK");
            __builder.CloseElement();
            return;
        }

        __builder.OpenElement(10, "span");
        __builder.AddAttribute(11, "class", "badge sev-high");
        __builder.AddAttribute(12, "title", Check.LastMessage);
        __builder.AddContent(13, "Fejler");
        __builder.AddContent(14, 
            Check.ConsecutiveFailures > 1 ? $" ({Check.ConsecutiveFailures} i træk)" : string.Empty);
        __builder.CloseElement();
    }
    
    }
}
