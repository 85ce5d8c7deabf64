/*
 * Lists long-running operations as table rows. Whether an operation is running decides four cells:
 * the duration is measured live against now, progress shows as a percentage, and the expected end
 * is shown only while it runs. Finished operations show their stored duration and "afsluttet". A
 * fixed note about how the figures are collected follows the table.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Shared;

/// <summary>
/// Long-running operations with progress, duration so far and expected end while they run.
/// </summary>
public class LongOperationTable : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<StoredLongOperation> Operations { get; set; } = [];
    [Parameter] public string Empty { get; set; } = "Ingen langvarige operationer.";

    /// <summary>
    /// Display comes from dependency injection and is used for times and numbers.
    /// </summary>
    [Inject] private Display Display { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Operations.Count == 0)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "muted");
            builder.AddContent(2, Empty);
            builder.CloseElement();
            return;
        }

        // Now is read once, so every row is judged by IsRunning and measured for elapsed time
        // against the same instant. It is a UTC value, so StartedAt must be on the same clock.
        var now = DateTime.UtcNow;
        builder.OpenElement(3, "table");
        builder.AddMarkupContent(4, "<thead><tr><th>Kommando</th><th>Database</th><th>Startet</th><th class=\"num\">Varighed</th><th class=\"num\">Færdig</th><th>Forventet slut</th><th>Login</th></tr></thead>");
        builder.OpenElement(5, "tbody");
        foreach (var operation in Operations)
        {
            var running = operation.IsRunning(now);
            builder.OpenElement(6, "tr");

            builder.OpenElement(7, "td");
            builder.AddContent(8, operation.Command);
            builder.CloseElement();

            builder.OpenElement(10, "td");
            builder.AddContent(11, operation.DatabaseName ?? "–");
            builder.CloseElement();

            builder.OpenElement(13, "td");
            builder.AddAttribute(14, "class", "nowrap");
            builder.AddContent(15, Display.Time(operation.StartedAt));
            builder.CloseElement();

            builder.OpenElement(17, "td");
            builder.AddAttribute(18, "class", "num nowrap");
            // A running row shows now minus StartedAt; a finished row shows its stored Duration.
            builder.AddContent(19, Duration(running ? now - operation.StartedAt : operation.Duration));
            builder.CloseElement();

            builder.OpenElement(21, "td");
            builder.AddAttribute(22, "class", "num");
            builder.AddContent(23, running ? Display.Number(operation.PercentComplete, 1) + " %" : "afsluttet");
            builder.CloseElement();

            builder.OpenElement(25, "td");
            builder.AddAttribute(26, "class", "nowrap");
            // The expected end appears only when the operation is running and has an estimate;
            // otherwise the cell shows a dash.
            builder.AddContent(27, running && operation.EstimatedEnd is { } end ? Display.Time(end) : "–");
            builder.CloseElement();

            builder.OpenElement(29, "td");
            builder.AddAttribute(30, "class", "mono");
            builder.AddContent(31, operation.LoginName ?? "–");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(33, "<p class=\"muted\">Operationer, som SQL Server viser fremskridt for (percent_complete): backup, restore, DBCC, indexvedligehold med REORGANIZE, shrink og rollback. Målt hvert minut; varigheden af afsluttede er til sidst set.</p>");
    }

    private static string Duration(TimeSpan value)
    {
        // Hours are not split into days: 1 h 25 min gives "1 t 25 min", and 2 days 3 h gives "51 t
        // 0 min".
        if (value.TotalHours >= 1) return $"{(int)value.TotalHours} t {value.Minutes} min";
        // Minutes are truncated, so 59.9 minutes shows as "59 min". A negative span, from a start
        // time later than now, is clamped to "0 min".
        return $"{Math.Max(0, (int)value.TotalMinutes)} min";
    }
}
