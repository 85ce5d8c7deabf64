/*
 * Posts a batch of notifications as one JSON document to a configured URL, optionally signed.
 * SendAsync serializes the batch once and, when a secret is set, signs that exact string with
 * Sign. It then sends the same string as the request body, so a receiver can recompute the HMAC
 * over the raw bytes it received.
 */
using OblaLin.Core.Findings;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaLin.Notifications;

/// <summary>
/// HTTP-webhook med valgfri HMAC-SHA256-signatur
/// (<c>X-OblaLin-Signature: sha256=&lt;hex&gt;</c> over den netop
/// sendte krop), så kundens endpoint kan bevise afsenderen.
/// </summary>
public sealed class WebhookChannel : INotificationChannel
{
    public const string SignatureHeader = "X-OblaLin-Signature";

    /// <summary>
    /// The web defaults give camelCase property names, and the converter writes enums such as Kind
    /// by name instead of by number.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly WebhookOptions _options;
    private readonly HttpClient _http;
    public WebhookChannel(WebhookOptions options, HttpClient http)
    {
        _options = options;
        _http = http;
    }

    public string Name => "webhook";
    public Severity MinSeverity => _options.MinSeverity;

    public async Task SendAsync(IReadOnlyList<Notification> notifications, CancellationToken cancellationToken)
    {
        var url = _options.Url ?? throw new InvalidOperationException("OblaLin:Notifications:Webhook:Url mangler.");
        var body = JsonSerializer.Serialize(new { source = "OblaLin Pro", notifications }, Json);
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        // With no secret, the request goes out unsigned and without the header.
        if (!string.IsNullOrEmpty(_options.Secret))
        {
            content.Headers.Add(SignatureHeader, Sign(_options.Secret, body));
        }

        using var response = await _http.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public static string Sign(string secret, string body)
    {
        var key = Encoding.UTF8.GetBytes(secret);
        var signature = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(body));
        // The 32-byte HMAC-SHA256 becomes 64 lowercase hex digits after the sha256= prefix.
        return "sha256=" + Convert.ToHexStringLower(signature);
    }
}
