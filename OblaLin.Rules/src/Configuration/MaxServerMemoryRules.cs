/*
 * Two rules check max server memory against physical memory and share MemoryGuidance for the
 * arithmetic. The default rule treats a value in use of int.MaxValue or above as never set and
 * reports it as critical. It gives a concrete recommendation only when physical memory can be
 * read. The too-high rule skips that unset case and flags a limit that leaves less than half the
 * guidance reserve. Both rules propose MemoryGuidance.Recommended in their fix scripts.
 */
using OblaLin.Core.Collection;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Configuration;

/// <summary>Max server memory på standardværdien.</summary>
public sealed class MaxServerMemoryDefaultRule : Rule
{
    public const string Option = "max server memory (MB)";

    public override string Id => "SQLI-CFG-001";

    public override string Title => "max server memory er ikke sat";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var value = ConfigurationValues.Get(context, Option).ValueInUse;
        // Any value below int.MaxValue counts as deliberately set; sizing such values is left to
        // the too-high rule.
        if (value < int.MaxValue)
        {
            return RuleEvaluation.Passed();
        }

        // TryGet keeps the rule from failing when server data or physical memory is unavailable;
        // the finding then carries generic advice and no fix script.
        var physical = context.Data.TryGet<ServerSnapshot>(out var server) ? server!.PhysicalMemoryMb : null;
        // Example: 65536 MB physical memory reserves max(4096, 6553) = 6553 MB and recommends
        // 58983 MB.
        var recommended = physical is { } p ? MemoryGuidance.Recommended(p) : (long?)null;

        var evidence = new List<Evidence> { new(Option, value.ToString(System.Globalization.CultureInfo.InvariantCulture)) };
        if (physical is not null)
        {
            evidence.Add(new Evidence("Fysisk hukommelse (MB)", Format.Number(physical.Value)));
        }

        return RuleEvaluation.Found(
            CreateFinding(
                Severity.Critical,
                Title,
                "Med standardværdien må SQL Server bruge al hukommelse på serveren. Buffer pool vokser, til "
                + "Windows begynder at presse den tilbage; resultatet er paging, lange pauser og i værste fald "
                + "at SQL Servers hukommelse bliver trimmet.",
                $"Sæt max server memory til {(recommended is null ? "fysisk hukommelse minus det største af 4 GB og 10 %, og træk mere fra for andre tjenester" : "ca. " + Format.Number(recommended.Value) + " MB (fysisk hukommelse minus det største af 4 GB og 10 %), og træk mere fra, hvis andre tjenester (SSIS, SSAS, antivirus) kører på serveren")}.",
                evidence,
                fixScript: recommended is { } r ? ConfigurationValues.FixScript(Option, r) : null,
                references: [Docs.Learn("Server memory configuration", "database-engine/configure-windows/server-memory-server-configuration-options")]));
    }
}

/// <summary>Max server memory sat tæt på den fysiske hukommelse.</summary>
public sealed class MaxServerMemoryTooHighRule : Rule
{
    public override string Id => "SQLI-CFG-002";

    public override string Title => "max server memory efterlader for lidt til Windows";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var configured = ConfigurationValues.Get(context, "max server memory (MB)").ValueInUse;
        // Unlike the default rule, missing physical memory throws here, because the comparison
        // cannot be made without it.
        var physical = context.Data.Get<ServerSnapshot>().PhysicalMemoryMb
            ?? throw new DataUnavailableException("Fysisk hukommelse kan ikke aflæses på denne version.");

        // The unset value is left to the default rule, so the two rules never both fire on the
        // same value.
        if (configured >= int.MaxValue)
        {
            return RuleEvaluation.Passed();
        }

        // Can be negative when the limit exceeds physical memory, and that case is then always
        // flagged.
        var reserved = physical - configured;
        // Only half the guidance reserve is required. Example: 32768 MB physical has a reserve of
        // 4096, so 2048 MB must remain; a limit of 31000 leaves 1768 and is flagged, with 28672 MB
        // recommended.
        if (reserved >= MemoryGuidance.Reserve(physical) / 2)
        {
            return RuleEvaluation.Passed();
        }

        var recommended = MemoryGuidance.Recommended(physical);
        return RuleEvaluation.Found(
            CreateFinding(
                Severity.Medium,
                Title,
                $"max server memory er sat til {Format.Number(configured)} MB på en server med {Format.Number(physical)} MB. "
                + "Der er ikke plads nok til Windows, tråd-stacks, CLR og andre allokeringer uden for buffer pool, så serveren risikerer paging.",
                $"Sænk max server memory til ca. {Format.Number(recommended)} MB.",
                [new Evidence("max server memory (MB)", Format.Number(configured)), new Evidence("Fysisk hukommelse (MB)", Format.Number(physical))],
                fixScript: ConfigurationValues.FixScript("max server memory (MB)", recommended),
                references: [Docs.Learn("Server memory configuration", "database-engine/configure-windows/server-memory-server-configuration-options")]));
    }
}

/// <summary>Hvad Microsoft anbefaler som minimum reserve og som udgangspunkt for max server memory.</summary>
internal static class MemoryGuidance
{
    /// <summary>Det største af 4 GB og 10 % af den fysiske hukommelse reserveres til operativsystemet.</summary>
    public static long Reserve(long physicalMb) => Math.Max(4096, physicalMb / 10);

    /// <summary>
    /// Never below half of physical memory, so a small server is not left with a tiny limit.
    /// Example: 6144 MB gives max(3072, 2048) = 3072 MB.
    /// </summary>
    public static long Recommended(long physicalMb) => Math.Max(physicalMb / 2, physicalMb - Reserve(physicalMb));
}
