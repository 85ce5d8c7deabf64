/*
 * Two tempdb sizes in megabytes, each defaulting to 1024.
 */
namespace OblaLin.Agent;

/// <summary>tempdb use (<c>OblaLin:Tempdb</c>).</summary>
public sealed class TempdbOptions
{
    public int VersionStoreMegabytes { get; set; } = 1024;

    public int SessionMegabytes { get; set; } = 1024;
}
