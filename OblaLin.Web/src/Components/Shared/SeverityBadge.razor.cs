/*
 * Renders a severity as a span whose class comes from Display.SeverityClass; a null severity reads
 * "OK".
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OblaLin.Core.Findings;

namespace OblaLin.Web.Components.Shared;

/// <summary>Farvekodet alvorsmærke.</summary>
public class SeverityBadge : ComponentBase
{
    [Parameter] public Severity? Severity { get; set; }

    /// <summary>Antal, der vises efter alvoren, hvis badget viser en optælling.</summary>
    [Parameter] public int? Count { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "badge " + Display.SeverityClass(Severity));
        builder.AddContent(2, Severity is { } severity ? Display.SeverityName(severity) : "OK");
        // A count is appended after a space, e.g. Count 3 adds " 3"; without a Count nothing is
        // added.
        builder.AddContent(3, Count is { } count ? $" {count}" : "");
        builder.CloseElement();
    }
}
