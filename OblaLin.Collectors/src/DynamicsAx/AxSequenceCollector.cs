using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.DynamicsAx;

/// <summary>
/// Measures the two mechanisms that hand out <i>unique</i> numbers:
/// <c>NUMBERSEQUENCETABLE</c> (vouchers, invoice numbers) and the
/// <c>SYSTEMSEQUENCES</c> table that hands out <c>RecId</c> values. When one
/// of those runs out, new records fail rather than slow down.
///
/// <para>Both have the same shape: <c>next</c> only moves forwards. Each series
/// keeps one sample per UTC day, and the forecast is left to the schema adapter.</para>
///
/// <para>In order: schema adapter for this version → number-sequence read → RecId read.</para>
///
/// <para>The two sources fail independently, and are recorded independently: a database with a
/// partitioned RecId table and a populated number-sequence table is a normal AX 2012 shape, and
/// collapsing the pair into one boolean would present the whole section as unmeasurable on a
/// database where one half works. Transient outcomes carry the previous run's value forward, as
/// everywhere else, but a row that is absent for a structural reason is recorded as "none" rather
/// than carried forward indefinitely.</para>
/// </summary>
public sealed class AxSequenceCollector : Collector<AxSequenceSnapshot>
{
    private readonly AxDatabaseDetector _detector;
    private readonly AxThresholds _thresholds;

    /// <param name="thresholds">The configured thresholds, so the history retention and the forecast
    /// basis follow the configured values. Standalone use falls back to the defaults.</param>
    public AxSequenceCollector(AxDatabaseDetector detector, AxThresholds? thresholds = null)
    {
        _detector = detector;
        _thresholds = thresholds ?? new AxThresholds();
    }

    public override string Name => "dynamics-ax-sequences";

    /// <summary>The longest series kept: one day beyond the forecast basis.
    /// The basis comes from the thresholds rather than being repeated here, so the two can never disagree.</summary>
    public int HistoryDays => _thresholds.ForecastBasisDays + 1;

    public override TimeSpan DefaultInterval => TimeSpan.FromHours(1);

    public override IReadOnlyCollection<Capability> RequiredCapabilities => new[] { Capability.SelfManagedInfrastructure };

    protected override async Task<AxSequenceSnapshot> CollectAsync(CollectorContext context, AxSequenceSnapshot? previous)
    {
        // Passing false here, where the discovery collector passes true, is how the two collectors
        // share the detector's result.
        var detected = await _detector.GetAsync(context, false).ConfigureAwait(false);
        var now = context.Now.UtcDateTime;
        // Rebuilt each run from scratch; keys are added either by Append or by the carry-over
        // below.
        var history = new Dictionary<string, IReadOnlyList<AxSample>>(StringComparer.Ordinal);
        var databases = new List<AxSequenceDatabase>();

        foreach (var db in detected.Databases)
        {
            var name = db.Database;
            // Matched case-insensitively, while history keys use ordinal comparison, so a database
            // renamed only in case finds its previous figures but starts fresh series.
            var before = previous?.Databases.FirstOrDefault(d => string.Equals(d.Database, name, StringComparison.OrdinalIgnoreCase));
            var adapter = AxSchemaAdapter.For(db.Version);

            if (adapter is null)
            {
                // Both halves get the same reason because without an adapter neither query can be
                // built; no history is kept for this database.
                databases.Add(new AxSequenceDatabase
                {
                    Database = name,
                    Version = db.Version,
                    NumberSequencesNotMeasurable = "Ikke målbar: AX-versionen kunne ikke bestemmes ud fra skemaet.",
                    RecIdsNotMeasurable = "Ikke målbar: AX-versionen kunne ikke bestemmes ud fra skemaet.",
                });
                continue;
            }

            var notes = new List<string>();

            var nsQuery = adapter.NumberSequences(db);
            notes.AddRange(nsQuery.Notes);

            var (nsRead, nsNote) = await AxReader.ReadAsync(
                context, db, nsQuery,
                r => MapNumberSequence(r)).ConfigureAwait(false);

            // One server stamps every row, so one row is the expression's value.
            TimeZoneInfo? zone;
            string? zoneNote;
            // Only the first row's offset is used; an empty or failed read leaves the zone
            // unresolved.
            if (adapter.LocalBatchTimes && nsRead is { Count: > 0 })
                (zone, zoneNote) = AxLocalTime.Resolve(_thresholds.LocalTimeZone, nsRead[0].ServerUtcOffsetMinutes, now);
            else
            { zone = null; zoneNote = null; }
            if (zoneNote is not null) notes.Add(zoneNote);

            var axSequences = nsRead?.Select(r =>
            {
                var key = adapter.SequenceKey(r);
                var series = Append(previous, history, name, 'N', key, r.Next, now);
                return adapter.Interpret(r, series, now, _thresholds.ForecastBasisDays, zone);
            }).ToList();

            var ridQuery = adapter.RecIds(db);
            notes.AddRange(ridQuery.Notes);
            // Null when the table or column is absent, which compares as not int.
            var nextValIsInt = string.Equals(db.Table("SYSTEMSEQUENCES")?.Column("NEXTVAL")?.Type, "int", StringComparison.OrdinalIgnoreCase);

            var (ridRead, ridNote) = await AxReader.ReadAsync(
                context, db, ridQuery,
                r => MapRecId(r)).ConfigureAwait(false);

            var ridSequences = ridRead?.Select(r =>
            {
                var key = AxSchemaAdapter.RecIdKey(r);
                var series = Append(previous, history, name, 'R', key, r.NextVal, now);
                return AxSchemaAdapter.Interpret(r, nextValIsInt, series, now, _thresholds.ForecastBasisDays);
            }).ToList();

            databases.Add(new AxSequenceDatabase
            {
                Database = name,
                Version = db.Version,
                NumberSequences = axSequences ?? (AxReader.IsTransient(nsNote) ? before?.NumberSequences ?? Array.Empty<AxNumberSequence>() : Array.Empty<AxNumberSequence>()),
                NumberSequencesNotMeasurable = axSequences is not null
                    ? null
                    : (AxReader.IsTransient(nsNote) && before?.NumberSequencesNotMeasurable is null && before is not null ? null : nsNote),
                RecIds = ridSequences ?? (AxReader.IsTransient(ridNote) ? before?.RecIds ?? Array.Empty<AxRecIdSequence>() : Array.Empty<AxRecIdSequence>()),
                RecIdsNotMeasurable = ridSequences is not null
                    ? null
                    : (AxReader.IsTransient(ridNote) && before?.RecIdsNotMeasurable is null && before is not null ? null : ridNote),
                Notes = notes,
            });

            // History is carried over only for databases examined this pass. Series of this database that
            // were not refreshed by a read are kept, trimmed to the retention window.
            var keep = previous?.History ?? new Dictionary<string, IReadOnlyList<AxSample>>();
            // Only keys prefixed with this database's name and the unit separator are copied, so
            // series of databases no longer detected drop out of the snapshot.
            foreach (var (historyKey, series) in keep)
                if (historyKey.StartsWith($"{name}\u001F", StringComparison.Ordinal) && !history.ContainsKey(historyKey))
                    history[historyKey] = series.Where(s => s.SampledUtc >= now.AddDays(-HistoryDays)).ToList();
        }

        return new AxSequenceSnapshot
        {
            CapturedAt = context.Now,
            Thresholds = _thresholds,
            Databases = databases,
            History = history,
        };
    }

    /// <summary>Earlier samples for this key within the retention window, minus any from today, then today's read
    /// appended. One point a day keeps the slope a per-day figure rather than a function of how often we happen to look.</summary>
    private IReadOnlyList<AxSample> Append(AxSequenceSnapshot? previous, Dictionary<string, IReadOnlyList<AxSample>> history, string name, char kind, string key, long next, DateTime now)
    {
        var historyKey = AxSequenceSnapshot.HistoryKey(name, kind, key);
        // With no previous snapshot or no entry for this key, the series starts empty and today's
        // read becomes its only point.
        IReadOnlyList<AxSample> old = previous?.History.TryGetValue(historyKey, out var s) is true ? s : Array.Empty<AxSample>();
        var series = old
            .Where(sample => sample.SampledUtc >= now.AddDays(-HistoryDays) && sample.SampledUtc.Date != now.Date)
            .Append(new AxSample(now, next))
            .ToList();
        history[historyKey] = series;
        return series;
    }

    private static AxNumberSequenceRow MapNumberSequence(Row r) => new(
        r.Long(0), r.String(1), r.NullableString(2), r.NullableString(3),
        r.Long(4), r.Long(5), r.Long(6), r.NullableString(7),
        r.Bool(8), r.Bool(9), r.Bool(10), r.Bool(11),
        r.IsNull(12) ? null : r.Bool(12),
        r.NullableDateTime(13), r.NullableInt(14), r.IsNull(15) ? null : r.Double(15),
        r.Int(16));

    private static AxRecIdRow MapRecId(Row r) => new(r.Int(0), r.NullableString(1), r.Long(2), r.NullableLong(3), r.NullableString(4));
}
