using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.DynamicsAx;

/// <summary>
/// Enumerates the AX application databases hosted on an instance. Discovery
/// and version detection both live in <see cref="AxDatabaseDetector"/>, so
/// the sequence collector asks the same question without repeating the probe.
/// </summary>
public sealed class DynamicsAxCollector : Collector<AxDatabaseSnapshot>
{
    private readonly AxDatabaseDetector _detector;

    public DynamicsAxCollector(AxDatabaseDetector detector)
    {
        _detector = detector;
    }

    public override string Name => "dynamics-ax";

    /// <summary>
    /// Runs on the detector's own refresh cadence, so each pass of this collector lines up with a
    /// fresh discovery.
    /// </summary>
    public override TimeSpan DefaultInterval => AxDatabaseDetector.Refresh;

    public override IReadOnlyCollection<Capability> RequiredCapabilities => new[] { Capability.SelfManagedInfrastructure };

    /// <summary>
    /// Passes true, unlike the sequence collector, which passes false for the same detector.
    /// </summary>
    protected override Task<AxDatabaseSnapshot> CollectAsync(CollectorContext context, AxDatabaseSnapshot? previous)
        => _detector.GetAsync(context, true);
}
