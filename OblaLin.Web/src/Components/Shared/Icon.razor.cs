/*
 * Draws a 24 by 24 outline icon as an inline svg element, choosing its inner shapes by matching
 * Name against a fixed set of names. All shapes share the stroke settings placed on the svg
 * element.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace OblaLin.Web.Components.Shared;

/// <summary>
/// Inline SVG icons by name; an unknown name draws a plain circle.
/// </summary>
public class Icon : ComponentBase
{
    /// <summary>
    /// The empty default matches no case, so a missing name draws the fallback circle.
    /// </summary>
    [Parameter, EditorRequired] public string Name { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The viewBox sets the 24 by 24 coordinate space that every path below is drawn in.
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "icon");
        builder.AddAttribute(2, "viewBox", "0 0 24 24");
        // aria-hidden hides the icon from screen readers, so any meaning must come from nearby
        // text.
        builder.AddAttribute(3, "aria-hidden", "true");
        // With fill set to none and stroke set to currentColor, every shape is drawn as an outline
        // in the text colour of the surrounding element.
        builder.AddAttribute(4, "fill", "none");
        builder.AddAttribute(5, "stroke", "currentColor");
        builder.AddAttribute(6, "stroke-width", "2");
        builder.AddAttribute(7, "stroke-linecap", "round");
        builder.AddAttribute(8, "stroke-linejoin", "round");
        // Matching is exact and case-sensitive, so "Servers" falls through to the default circle.
        switch (Name)
        {
            case "servers":
                // The markup is inserted as raw SVG inside the open svg element. Each case uses
                // its own sequence number, and a new icon should follow the same pattern with an
                // unused number.
                builder.AddMarkupContent(9, "<rect x=\"3\" y=\"4\" width=\"18\" height=\"7\" rx=\"2\"></rect><rect x=\"3\" y=\"13\" width=\"18\" height=\"7\" rx=\"2\"></rect><path d=\"M7 7.5h.01M7 16.5h.01\"></path>");
                break;
            case "alert":
                builder.AddMarkupContent(10, "<path d=\"M12 3 2 20h20L12 3Z\"></path><path d=\"M12 10v4M12 17h.01\"></path>");
                break;
            case "list":
                builder.AddMarkupContent(11, "<path d=\"M8 6h13M8 12h13M8 18h13M3 6h.01M3 12h.01M3 18h.01\"></path>");
                break;
            case "book":
                builder.AddMarkupContent(12, "<path d=\"M4 5a2 2 0 0 1 2-2h14v16H6a2 2 0 0 0-2 2V5Z\"></path><path d=\"M4 19a2 2 0 0 1 2-2h14\"></path>");
                break;
            case "users":
                builder.AddMarkupContent(13, "<circle cx=\"9\" cy=\"8\" r=\"3.5\"></circle><path d=\"M2.5 20a6.5 6.5 0 0 1 13 0\"></path><path d=\"M16 4.5a3.5 3.5 0 0 1 0 7M18 14a6.5 6.5 0 0 1 3.5 6\"></path>");
                break;
            case "support":
                builder.AddMarkupContent(14, "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><circle cx=\"12\" cy=\"12\" r=\"4\"></circle><path d=\"m5.6 5.6 3.6 3.6M14.8 14.8l3.6 3.6M18.4 5.6l-3.6 3.6M9.2 14.8l-3.6 3.6\"></path>");
                break;
            case "moon":
                builder.AddMarkupContent(15, "<path d=\"M20 14.5A8 8 0 1 1 9.5 4a6.5 6.5 0 0 0 10.5 10.5Z\"></path>");
                break;
            case "unplug":
                builder.AddMarkupContent(16, "<path d=\"m2 22 5-5M9 7 7 9a5 5 0 0 0 7 7l2-2M15 17l2 2M7 9 5 7M13 3l-2 2M21 11l-2 2M15 9l6-6\"></path>");
                break;
            case "gauge":
                builder.AddMarkupContent(17, "<path d=\"M12 14 16 10\"></path><path d=\"M3.5 18a9.5 9.5 0 1 1 17 0\"></path>");
                break;
            case "chart":
                builder.AddMarkupContent(18, "<path d=\"M3 3v18h18\"></path><path d=\"m7 15 4-4 3 3 5-6\"></path>");
                break;
            case "shield":
                builder.AddMarkupContent(19, "<path d=\"M12 3 4 6v6c0 5 3.5 8 8 9 4.5-1 8-4 8-9V6l-8-3Z\"></path>");
                break;
            case "home":
                builder.AddMarkupContent(20, "<path d=\"m3 11 9-8 9 8\"></path><path d=\"M5 10v10h14V10\"></path>");
                break;
            case "cube":
                builder.AddMarkupContent(21, "<path d=\"m12 3 8 4.5v9L12 21l-8-4.5v-9L12 3Z\"></path><path d=\"m4 7.5 8 4.5 8-4.5M12 12v9\"></path>");
                break;
            case "chevron":
                builder.AddMarkupContent(22, "<path d=\"m9 6 6 6-6 6\"></path>");
                break;
            // Any unmatched name, including an empty or misspelled one, gets a plain circle, so a
            // wrong name shows a circle and does not fail.
            default:
                builder.AddMarkupContent(23, "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle>");
                break;
        }
        // This single close matches the svg opened at the top, whichever case ran.
        builder.CloseElement();
    }
}
