using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Instance;

/// <summary>
/// tempdb er næsten fuld. Når filen ikke kan vokse, fejler sorteringer, temp-tabeller, spools, version store
/// og indexvedligehold (fejl 1105/9002). I AX 2009/2012 er tempdb især version store plus temp-tabeller og
/// sorteringer, og RCSI-versionering gør opgaverne større.
/// </summary>
public sealed class TempdbFullRule : Rule
{
    /// <summary>Fri plads indenfor dette niveau anmeldes, når filen ikke kan vokse.</summary>
    public const double FreePercent = 10;

    public override string Id => "SQLI-TEMP-002";
    public override string Title => "tempdb er næsten fuld";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var t = context.Data.Get<TempdbSnapshot>();

        // A file that can still grow is never reported, however little free space it has; the
        // finding needs both under 10 % free and no growth possible.
        if (t.CanGrow || t.FreePercent >= FreePercent)
        {
            return RuleEvaluation.Passed();
        }

        // The title reports the percentage; the evidence splits the used space into version store,
        // user objects and internal objects to point at the cause.
        return RuleEvaluation.Found(CreateFinding(
            Severity.Critical,
            $"tempdb har kun {Format.Number(t.FreePercent)} % fri plads og kan ikke vokse",
            "Når tempdb er fuld, fejler sorteringer, temp-tabeller, version store og indexvedligehold (fejl 1105/9002), og " +
            "SQL Server kan blive ustabil.",
            "Find hvad der fylder (version store, brugerobjekter eller interne objekter, og de sessioner, der bruger mest). " +
            "Giv tempdb mere plads eller autogrowth, og løs årsagen (ofte en lang transaktion eller en forespørgsel, der " +
            "sorterer enorme mængder).",
            [
                new Evidence("Størrelse", Format.Number(t.SizeMegabytes) + " MB"),
                new Evidence("Fri", Format.Number(t.FreeMegabytes) + " MB"),
                new Evidence("Version store", Format.Number(t.VersionStoreMegabytes) + " MB"),
                new Evidence("Brugerobjekter", Format.Number(t.UserObjectsMegabytes) + " MB"),
                new Evidence("Interne objekter", Format.Number(t.InternalObjectsMegabytes) + " MB"),
            ],
            subject: "tempdb: full"));
    }
}
