/*
 * Draws a series of timed values as an SVG polyline in a fixed 600 by 90 viewBox. Each point's x
 * is its time scaled between the first and last point, and its y is its value relative to Top.
 * Grid lines sit at a quarter, a half and three quarters of Top, and a caption shows the label
 * with the average and the maximum. With fewer than two points only a text line is rendered, which
 * also keeps Path from indexing an empty list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Shared;

/// <summary>
/// Lille linjegraf over tid med gitter, gennemsnit og maksimum.
/// Tegnet i SVG med <c>viewBox</c> og <c>preserveAspectRatio="none"</c>, så den følger
/// containerens bredde.
/// </summary>
public class Sparkline : ComponentBase
{
    private const int Width = 600;
    private const int Height = 90;

    [Parameter, EditorRequired] public IReadOnlyList<MetricPoint> Points { get; set; } = Array.Empty<MetricPoint>();

    [Parameter] public string Label { get; set; } = string.Empty;
    [Parameter] public string Unit { get; set; } = string.Empty;
    [Parameter] public int Decimals { get; set; }

    /// <summary>Øverste grænse på y-aksen. Uden angivelse skaleres der ud fra den højeste måling
    /// med luft over, så kurven ikke rører kanten.</summary>
    [Parameter] public double? Max { get; set; }

    /// <summary>Teksten, der vises når der ikke er nok målinger til en kurve.</summary>
    [Parameter] public string Empty { get; set; } = "endnu ikke nok målinger.";

    /// <summary>
    /// Without Max, the top is 10% above the highest value but never below 1: a peak of 50 gives
    /// 55, and a peak of 0.5 gives 1.
    /// </summary>
    private double Top => Max ?? Math.Max(1, Points.Max(p => p.Value) * 1.1);

    private IEnumerable<double> GridLines => new[] { Top * 0.25, Top * 0.5, Top * 0.75 };

    /// <summary>
    /// SVG y grows downward, so values are flipped: with Top 55, a value of 27.5 maps to 90 - 45 =
    /// 45 and 0 maps to the bottom edge at 90. Invariant culture keeps the decimal point a dot.
    /// </summary>
    private string Y(double value) => (Height - value / Top * Height).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    private string Path
    {
        get
        {
            var start = Points[0].At.Ticks;
            // The time span is at least one tick, so points that share one timestamp do not divide
            // by zero; points at 0, 30 and 60 minutes land at x 0, 300 and 600.
            var span = Math.Max(1, Points[^1].At.Ticks - start);
            return string.Join(' ', Points.Select(p => ((double)(p.At.Ticks - start) / span * Width).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "," + Y(p.Value)));
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Points.Count < 2)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "muted");
            builder.AddContent(2, Label);
            builder.AddContent(3, ": ");
            builder.AddContent(4, Empty);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(5, "figure");
        builder.AddAttribute(6, "class", "chart");
        builder.OpenElement(7, "svg");
        builder.AddAttribute(8, "viewBox", $"0 0 {Width} {Height}");
        builder.AddAttribute(9, "preserveAspectRatio", "none");
        builder.AddAttribute(10, "role", "img");
        builder.AddAttribute(11, "aria-label", Label);
        foreach (var line in GridLines)
        {
            builder.OpenElement(12, "line");
            builder.AddAttribute(13, "x1", "0");
            builder.AddAttribute(14, "x2", (object)Width);
            builder.AddAttribute(15, "y1", Y(line));
            builder.AddAttribute(16, "y2", Y(line));
            builder.AddAttribute(17, "class", "grid");
            builder.CloseElement();
        }
        builder.OpenElement(18, "polyline");
        builder.AddAttribute(19, "points", Path);
        builder.AddAttribute(20, "class", "line");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n");
        builder.OpenElement(22, "figcaption");
        builder.OpenElement(23, "span");
        builder.AddContent(24, Label);
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");
        builder.OpenElement(26, "span");
        builder.AddContent(27, "gns. ");
        // Average and maximum use the raw values, formatted with Decimals and followed by Unit.
        builder.AddContent(28, Display.Number(Points.Average(p => p.Value), Decimals));
        builder.AddContent(29, Unit);
        builder.AddMarkupContent(30, " · maks. ");
        builder.AddContent(31, Display.Number(Points.Max(p => p.Value), Decimals));
        builder.AddContent(32, Unit);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
