using System.Text.Json;

namespace OblaLin.Core.Configuration;

/// <summary>Navnene på de forespørgsler, der kan sendes til agenten.</summary>
public static class AgentRequestKind
{
    public const string InstanceDiscovery = "InstanceDiscovery";
    public const string DatabaseDiscovery = "DatabaseDiscovery";
    public const string ConnectionTest = "ConnectionTest";

    /// <summary>
    /// A fixed list of every request name, in alphabetical order.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [ConnectionTest, DatabaseDiscovery, InstanceDiscovery];
}

/// <summary>
/// Serialiseringen på agentgrænsen med webstandarder (camelCase). Tom eller ugyldig
/// JSON giver null ved afkodning.
/// </summary>
public static class AgentRequestJson
{
    /// <summary>
    /// The web defaults use camelCase names and case-insensitive property matching, and both sides
    /// must use them.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Only reference types are allowed, so null can signal failure instead of a default value.
    /// </summary>
    public static T? Deserialize<T>(string json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
        catch (JsonException)
        {
            // Malformed input gives null instead of an exception, so callers must check for null.
            return null;
        }
    }
}

/// <summary>Parametrene til søgning efter instanser på en vært.</summary>
public sealed record InstanceDiscoveryParameters(string Host);

/// <summary>
/// Et privilegium, som agenten har tjekket: om det er givet, om det kræves, og hvad
/// det bruges til.
/// </summary>
public sealed record PermissionStatus(string Name, bool Granted, bool Required, string Purpose);
