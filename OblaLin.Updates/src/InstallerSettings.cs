using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Ini;

namespace OblaLin.Updates;

/// <summary>
/// The INI settings file the installer writes, kept apart from the host's own appsettings — which an upgrade
/// replaces — so an upgrade does not undo them.
/// </summary>
public static class InstallerSettings
{
    /// <summary>The settings file name, next to appsettings.json.</summary>
    public const string FileName = "oblalin.ini";

    /// <summary>
    /// Add the settings file to the configuration, after appsettings. The file is optional: a first start reads
    /// only the host's own appsettings.
    /// </summary>
    public static void Add(IConfigurationBuilder configuration, string directory)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // A null directory is not checked here; it is passed straight to Path.Combine.
        var path = Path.Combine(directory, FileName);
        var source = new IniConfigurationSource { Path = path, Optional = true, ReloadOnChange = false };
        // Binds the source to a file provider rooted at the file's directory, since the source is
        // built by hand instead of through the usual extension method.
        source.ResolveFileProvider();

        // The ini goes right behind the last appsettings.json source; without one it goes last.
        var appsettings = configuration.Sources
            .Select((s, i) => (Source: s, Index: i))
            .LastOrDefault(x => x.Source is Microsoft.Extensions.Configuration.Json.JsonConfigurationSource j
                && string.Equals(j.Path, "appsettings.json", StringComparison.OrdinalIgnoreCase));
        // A default tuple has a null Source, which is how "no appsettings.json source" shows up.
        if (appsettings.Source is null)
        {
            configuration.Add(source);
            return;
        }
        // Placing it right after appsettings.json lets it override appsettings while later
        // sources, such as environment-specific json, environment variables and the command line,
        // still override it. For example, with sources [appsettings.json,
        // appsettings.Production.json, env], the ini lands at index 1.
        configuration.Sources.Insert(appsettings.Index + 1, source);
    }
}
