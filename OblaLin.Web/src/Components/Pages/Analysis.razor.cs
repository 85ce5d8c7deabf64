using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using OblaLin.Reports;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Pages;

/// <summary>Det centrale flow: brugeren markerer et tidsrum, der er hængt i, og får samme svar på de fem spørgsmål som temarapporterne — i forhold til normalen og med baggrunden lige dér.</summary>
public partial class Analysis
{
    /// <summary>
    /// The values are the sortering query values; they are compared with Sortering to mark the
    /// selected option.
    /// </summary>
    static readonly (string Value, string Label)[] Orders =
    [
        ("cpu", "CPU"),
        ("varighed", "Varighed"),
        ("laesninger", "Læsninger"),
        ("koersler", "Kørsler")
    ];

    InstanceOverview? _instance;
    TimeWindowAnalysis? _analysis;
    DateTimeOffset _from, _to;
    string? _error;

    [Parameter] public string Name { get; set; } = string.Empty;

    [SupplyParameterFromQuery(Name = "fra")] public string? Fra { get; set; }
    [SupplyParameterFromQuery(Name = "til")] public string? Til { get; set; }
    [SupplyParameterFromQuery(Name = "forvalg")] public string? Forvalg { get; set; }
    [SupplyParameterFromQuery(Name = "sortering")] public string? Sortering { get; set; }

    protected override async Task OnInitializedAsync()
    {
        _instance = await Repository.GetInstanceAsync(Name);
        if (_instance is null)
            return;

        var now = DateTimeOffset.UtcNow;

        // Fra forsiden (forvalg) i serverens uge og dagtid; ellers det, brugeren selv har indtastet.
        (DateTimeOffset From, DateTimeOffset To)? preset = TimeWindow.Preset(Forvalg, now, Display.Zone);
        // A recognised preset wins over any fra and til in the query, so its links can omit them.
        if (preset is (var presetFrom, var presetTo))
        {
            _from = presetFrom;
            _to = presetTo;
        }
        else if (Fra is null && Til is null)
        {
            // Den seneste time som standard — den periode, en driftsmedarbejder oftest er i denne side for.
            _from = now.AddHours(-1);
            _to = now;
        }
        else if (!TimeWindow.TryParse(Fra, Til, Display.Zone, out _from, out _to, out _error))
        {
            // An unparsable span still gets the last hour so the form is refilled, but the
            // analysis is skipped and only _error is shown.
            _from = now.AddHours(-1);
            _to = now;
            return;
        }

        _analysis = await TimeWindowAnalysis.LoadAsync(
            Repository, _instance, _from, _to, now, new RetentionOptions().RawDays, AnalysisOrder.Parse(Sortering));
    }

    /// <summary>
    /// Only used after _instance was found; the page body renders nothing that calls this when it
    /// is null.
    /// </summary>
    string InstanceUrl => "/instanser/" + Uri.EscapeDataString(_instance!.Name);

    // Et forvalg bevarer den valgte sortering; ellers ville en klik føre tilbage til CPU.
    string PresetUrl(string preset) => $"{InstanceUrl}/analyse?forvalg={preset}&sortering={Uri.EscapeDataString(Sortering ?? "cpu")}";

    /// <summary>
    /// The PDF gets the resolved span as fra and til, never the preset name, so it shows the same
    /// span as the page.
    /// </summary>
    string PdfUrl => $"/analyse.pdf?instans={Uri.EscapeDataString(_instance!.Name)}"
        + $"&fra={Uri.EscapeDataString(TimeWindow.ToInput(_from, Display.Zone))}&til={Uri.EscapeDataString(TimeWindow.ToInput(_to, Display.Zone))}"
        + $"&sortering={Uri.EscapeDataString(Sortering ?? "cpu")}";

    // Én ventetype i længere tid: den periode med hele tidsrumsanalysen som baggrund.
    string WaitUrl(string waitType) => $"{InstanceUrl}/ventetyper/{Uri.EscapeDataString(waitType)}"
        + $"?fra={Uri.EscapeDataString(TimeWindow.ToInput(_from, Display.Zone))}&til={Uri.EscapeDataString(TimeWindow.ToInput(_to, Display.Zone))}";

    /// <summary>
    /// A missing average shows as a dash instead of 0 ms, so files without reads or writes don't
    /// look fast.
    /// </summary>
    static string Ms(double? value) => value is { } v ? Display.Number(v, 1) + " ms" : "–";
}
