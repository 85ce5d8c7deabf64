using System;

namespace OblaLin.Core.Data;

/// <summary>
/// Reduces a database file's physical path to a volume identifier for grouping — drive letter for
/// local volumes, <c>\\server\share\</c> for UNC paths.
/// </summary>
public static class DiskVolumes
{
    /// <summary>
    /// Maps a path to the root it is grouped under; for example "e:\data\x.mdf" becomes "E:\".
    /// </summary>
    public static string FromPhysicalName(string physicalName)
    {
        ArgumentNullException.ThrowIfNull(physicalName);

        var path = physicalName.Trim();

        // Drive letters are upper-cased so the same drive written in either case forms one group.
        if (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':')
            return char.ToUpperInvariant(path[0]) + @":\";

        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // \\server\share\dir\file.mdf -> \\server\share\, the share root a client would have to
            // map to produce this path.
            var parts = path.AsSpan(2).ToString().Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // A UNC path with fewer than two segments is returned whole, so it groups only with
            // identical paths.
            return parts.Length >= 2 ? $@"\\{parts[0]}\{parts[1]}\" : path;
        }

        // Every rooted Unix path collapses to "/", so separate mounts on Linux cannot be told
        // apart here.
        if (path.StartsWith('/'))
            return "/";

        // Relative or unrecognised paths are grouped by the full path.
        return path;
    }

    /// <summary>
    /// The file's <see cref="FileIoStat.Volume"/> when one is set, otherwise the path heuristic.
    /// The set value is what is right for volume mount points, which the heuristic cannot tell
    /// apart from directories.
    /// </summary>
    public static string Of(FileIoStat file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // A Volume made only of whitespace is treated as missing.
        return string.IsNullOrWhiteSpace(file.Volume)
            ? FromPhysicalName(file.PhysicalName)
            : file.Volume;
    }
}
