using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using OblaLin.Repository;

namespace OblaLin.Web.Components.Pages;

/// <summary>Version, opdateringer, regelpakke og licens, samt det agenten senest har sendt (eller har i kø) til OblaLin Hub, vist som det blev sendt.</summary>
public partial class SystemStatus : ComponentBase
{
    private static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,

        // Læseligheden her vejer tungere end streng escaping af tegnene.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private IReadOnlyList<(string InstanceName, DateTime QueuedAt, DateTime? SentAt, string Content)> _submissions =
        Array.Empty<(string, DateTime, DateTime?, string)>();

    private UpdateStatusRow? _update;
    private HubStatusRow? _hub;

    [Inject]
    private Display Display { get; set; } = default!;

    [Inject]
    private InsightRepository Repository { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        _update = await Repository.GetUpdateStatusAsync();
        _hub = await Repository.GetHubStatusAsync();
        // Each entry is one instance; SentAt null means the content is still queued.
        _submissions = await Repository.GetLatestSubmissionsAsync();
    }

    /// <summary>
    /// Any mode other than Automatic or Notify, including null, reads as off.
    /// </summary>
    private static string ModeText(string? mode) => mode switch
    {
        "Automatic" => "Automatisk i vedligeholdelsesvinduet",
        "Notify" => "Besked, installeres manuelt",
        _ => "Fra",
    };

    /// <summary>
    /// Re-indents the stored payload for display; a value of 2 spaces per level comes from
    /// WriteIndented.
    /// </summary>
    private static string Pretty(string json)
    {
        try
        {
            // The document is disposed after serialising because it holds pooled buffers.
            using var document = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(document.RootElement, Indented);
        }
        catch (JsonException)
        {
            // Ikke gyldig JSON: vis teksten, som den er, frem for at skjule den.
            return json;
        }
    }
}
