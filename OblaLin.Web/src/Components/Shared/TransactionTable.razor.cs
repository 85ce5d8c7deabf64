/*
 * Renders a list of stored transactions as a table, one row per transaction in the order given. An
 * empty list shows the Empty text instead of the table. Display formats the start time and the log
 * size, and the static Duration turns the open time into hours, minutes or seconds.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Shared;

/// <summary>
/// Long or large transactions as stored: when they began, how long they were seen open, log use and who ran them.
/// </summary>
public class TransactionTable : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<StoredTransaction> Transactions { get; set; } = [];
    [Parameter] public string Empty { get; set; } = "Ingen lange eller store transaktioner.";

    [Inject] private Display Display { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Callers can replace the Empty text. Without a value the default sentence about no long
        // or large transactions is shown.
        if (Transactions.Count == 0)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "muted");
            builder.AddContent(2, Empty);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(3, "table");
        builder.AddAttribute(4, "class", "queries");
        builder.AddMarkupContent(5, "<thead><tr><th>Startet</th><th class=\"num\">Varighed</th><th>Database</th><th class=\"num\">Log</th><th>Session</th><th>Sætning</th></tr></thead>");
        builder.OpenElement(6, "tbody");
        // No sorting is done here; rows follow the caller's list.
        foreach (var transaction in Transactions)
        {
            builder.OpenElement(7, "tr");

            builder.OpenElement(8, "td");
            builder.AddAttribute(9, "class", "nowrap");
            builder.AddContent(10, Display.Time(transaction.BeganAt));
            builder.CloseElement();

            builder.OpenElement(11, "td");
            builder.AddAttribute(12, "class", "num nowrap");
            builder.AddContent(13, Duration(transaction.Duration));
            builder.CloseElement();

            builder.OpenElement(14, "td");
            // A missing database name shows as an en dash.
            builder.AddContent(15, transaction.DatabaseName ?? "–");
            builder.CloseElement();

            builder.OpenElement(16, "td");
            builder.AddAttribute(17, "class", "num nowrap");
            // Dividing by 1,048,576 (1024 × 1024) gives binary megabytes, shown with 0 decimals:
            // 157,286,400 bytes shows as 150 MB.
            builder.AddContent(18, Display.Number(transaction.MaxLogBytes / 1048576d, 0) + " MB");
            builder.CloseElement();

            builder.OpenElement(19, "td");
            builder.AddAttribute(20, "class", "small");
            builder.AddContent(21, transaction.SessionId);
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "muted");
            // The leading space separates the muted details from the session id. A null login,
            // host or program interpolates as empty text.
            builder.AddContent(24, $" {transaction.LoginName} {transaction.HostName} {transaction.ProgramName}");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "td");
            builder.OpenElement(26, "pre");
            builder.AddAttribute(27, "class", "sql");
            builder.AddContent(28, transaction.Statement ?? "–");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Example: 2 h 5 min shows as "2 t 5 min", 45 min as "45 min" and 40 s as "40 s". A negative span is
    /// clamped to 0 s.
    /// </summary>
    public static string Duration(TimeSpan value)
    {
        // Uses TotalHours truncated and the Minutes component, so 26 h 3 min shows as "26 t 3 min"
        // rather than wrapping at a day. 59 min 50 s falls to the next line and shows as "59 min".
        if (value.TotalHours >= 1) return $"{(int)value.TotalHours} t {value.Minutes} min";
        if (value.TotalMinutes >= 1) return $"{(int)value.TotalMinutes} min";
        // A negative span gives a negative TotalSeconds, which Math.Max raises to 0, so it shows
        // as "0 s".
        return $"{Math.Max(0, (int)value.TotalSeconds)} s";
    }
}
