/*
 * Shared helpers for the configuration rules. Get looks an option up in the collected
 * configuration snapshot and turns its absence into a DataUnavailableException naming the
 * instance's release. FixScript renders the T-SQL that sets an option to a value.
 */
using OblaLin.Core.Collection;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Configuration;

/// <summary>Fælles hjælp til regler, der læser sp_configure, og til at skrive reparationsscripts.</summary>
internal static class ConfigurationValues
{
    public static ConfigurationOption Get(RuleContext context, string option)
    {
        var snapshot = context.Data.Get<ConfigurationSnapshot>();

        return snapshot.Find(option)
            ?? throw new DataUnavailableException($"Indstillingen '{option}' findes ikke på {context.Instance.Release.DisplayName()}.");
    }

    /// <summary>
    /// Turns on show advanced options first, since advanced options cannot be changed with
    /// sp_configure otherwise; the value uses the invariant culture so the script text does not
    /// depend on the current culture.
    /// </summary>
    public static string FixScript(string option, long value) =>
        $"EXEC sys.sp_configure N'show advanced options', 1;\n"
        + $"RECONFIGURE;\n"
        + $"EXEC sys.sp_configure N'{option}', {value.ToString(System.Globalization.CultureInfo.InvariantCulture)};\n"
        + $"RECONFIGURE;";
}
