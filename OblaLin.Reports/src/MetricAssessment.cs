/*
 * Turns series of timestamped metric points into Assessment records, each holding a level, a
 * Danish sentence for the reader and, where action is needed, an advice text and a link. Assess
 * picks a rule by metric name and gives it related series from the optional MetricContext, such as
 * other-process CPU, SQL CPU or batch requests. AssessDisk rates one volume's read and write
 * latency on its own. The rules share the Average, Peak, Median and LongestRun helpers, and every
 * number is formatted through N in Danish notation. The only state is constants and a cached
 * culture, so any method can be called in any order.
 */
namespace OblaLin.Reports;

using OblaLin.Repository;

/// <summary>
/// Turns collected metrics into plain sentences a report reader can act on. The rules are deliberately small and
/// deterministic: levels and thresholds, not analysis - the dig-deep queries still do that, and they are linked.
/// </summary>
public static class MetricAssessment
{
    /// <summary>
    /// Sizing rule of thumb: about 300 seconds of page life expectancy per 4 GB of buffer pool.
    /// The default buffer pool is assumed when it is unknown.
    /// </summary>
    public const double PleSecondsPer4Gb = 300;

    /// <summary>Consecutive points at and beyond which a condition is treated as "sustained" rather than a spike.</summary>
    public const int Sustained = 3;

    /// <summary>
    /// Any value other than Ok, Note and Act, Unknown included, falls to the default arm and is
    /// shown as "Ukendt".
    /// </summary>
    public static string LevelText(AssessmentLevel level) => level switch { AssessmentLevel.Ok => "OK", AssessmentLevel.Note => "Bemærk", AssessmentLevel.Act => "Reagér", _ => "Ukendt" };

    /// <summary>What each counter means, in words a non-specialist can follow.</summary>
    public static string Explanation(string metric) => metric switch
    {
        "cpu.sqlserver" => "Hvor meget af serverens samlede CPU SQL Server bruger. Høj CPU er ikke i sig selv et problem, men vedvarende over 80 % betyder, at forespørgsler må vente på at komme til, og at der ikke er luft til spidsbelastninger.",
        "cpu.other" => "CPU brugt af andre programmer på samme server (antivirus, backup-agenter, applikationer, AOS). Den CPU mangler SQL Server. På en dedikeret databaseserver bør den være lav.",
        "workload.batch_requests" => "Hvor mange forespørgsler (batches) applikationerne sender pr. sekund. Det er et mål for, hvor travlt serveren har det, ikke for et problem i sig selv. Brug det til at se, om en langsom periode skyldes mere arbejde end normalt.",
        "workload.compilations" => "Hvor mange gange pr. sekund SQL Server skal lave en ny forespørgselsplan. Planer genbruges normalt; kompilering koster CPU. Sammenhold med batch requests: over ca. 10–20 % af batches tyder på forespørgsler, der ikke genbruger planer (literaler i stedet for parametre).",
        "memory.ple" => "Hvor længe (sekunder) en dataside i gennemsnit bliver i hukommelsen, før den skal læses fra disk igen. Højt er godt. Tommelfingerreglen er mindst 300 sekunder pr. 4 GB buffer pool. Pludselige fald betyder, at en forespørgsel har læst store mængder data og skubbet andet ud.",
        "connections.user" => "Antal forbindelser fra brugere og applikationer. Et mål for brugen; et pludseligt hop kan betyde, at forbindelser ikke lukkes (connection leak), eller at sessioner hænger og venter.",
        "memory.grants_pending" => "Forespørgsler, der venter på at få hukommelse til sortering og hash, før de overhovedet kan starte. Bør altid være 0; vedvarende over 0 betyder, at hukommelsen er en flaskehals lige nu (ventetypen RESOURCE_SEMAPHORE).",
        "blocking.processes" => "Sessioner, der lige nu venter på en lås, som en anden session holder. Kortvarig blokering er normal; vedvarende blokering betyder, at brugere venter.",
        "tempdb.used_mb" => "Hvor meget af tempdb der er i brug: temp-tabeller, sorteringer og hash-tabeller, der ikke er plads til i hukommelsen, og version store. Pludselige toppe skyldes typisk en enkelt tung forespørgsel eller et indexvedligehold; se Lige nu og version store.",
        "tempdb.version_store_mb" => "Gamle udgaver af rækker, som snapshot isolation og READ_COMMITTED_SNAPSHOT (AX 2009/2012) holder i tempdb. Den bør gå op og ned; vokser den hele tiden, holder en lang transaktion de gamle versioner fast.",
        "disk.read" => "Gennemsnitlig tid pr. læsning fra datafilerne på drevet. Under 10 ms er godt for de fleste systemer, over 20 ms mærkes af brugerne.",
        "disk.write.log" => "Gennemsnitlig tid pr. skrivning til transaktionsloggen. Hver commit venter på den, så den skal være lav: under 5 ms, helst 1–2 ms.",
        "disk.write" => "Gennemsnitlig tid pr. skrivning til datafilerne. Skrivninger til datafiler sker mest i baggrunden (checkpoint), så de tåler mere end loggen; over 20 ms er højt.",
        _ => "Ingen forklaring.",
    };

    /// <summary>
    /// Null points throws. An empty series returns Unknown before any rule runs, so the rules never
    /// see an empty primary series. An unrecognised metric name also returns Unknown, and batch
    /// requests and tempdb usage are only reported, always at Ok.
    /// </summary>
    public static Assessment Assess(string metric, IReadOnlyList<MetricPoint> points, MetricContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(points);
        // A missing context becomes one with all five values null, so the rules treat related
        // series and buffer pool size as unknown instead of null-checking the context itself.
        context ??= new MetricContext(null, null, null, null, null);
        // This early return matters because Ple calls Min on the points, and Min throws on an
        // empty sequence.
        if (points.Count == 0)
        {
            return new Assessment(AssessmentLevel.Unknown, "Ingen målinger i perioden.");
        }

        return metric switch
        {
            "cpu.sqlserver" => Cpu(points, context.CpuOther),
            "cpu.other" => CpuOther(points, context.CpuSql),
            "memory.ple" => Ple(points, context),
            "workload.compilations" => Compilations(points, context.BatchRequests),
            "memory.grants_pending" => SustainedCount(points, "Ingen forespørgsler har ventet på hukommelse.",
                "forespørgsler ventede på hukommelse",
                "Find forespørgslerne med store memory grants (ventetypen RESOURCE_SEMAPHORE), opdatér statistikker og tilføj indexes, så de sorterer mindre; tjek max server memory.",
                "ventetyper/RESOURCE_SEMAPHORE"),
            "blocking.processes" => SustainedCount(points, "Ingen blokerede processer.", "sessioner var blokeret",
                "Se blocking-kæderne for, hvem der blokerer (head blocker), og hvilken sætning den kører; hold transaktioner korte.", "analyse#blocking"),
            "workload.batch_requests" => new Assessment(AssessmentLevel.Ok, $"Gennemsnitligt {N(Average(points), 1)} pr. sekund, højst {N(Peak(points), 1)}. Et mål for travlhed; sammenlign med normalen i analysen."),
            "connections.user" => Connections(points),
            "tempdb.version_store_mb" => VersionStore(points),
            "tempdb.used_mb" => new Assessment(AssessmentLevel.Ok, $"I gennemsnit {N(Average(points), 0)} MB i brug, højst {N(Peak(points), 0)} MB."),
            _ => new Assessment(AssessmentLevel.Unknown, "Ingen vurdering."),
        };
    }

    /// <summary>
    /// Reads and writes each count only when they have an average and at least 100 operations, so a
    /// nearly idle volume does not get judged from a few slow I/Os. The level starts at Unknown and
    /// is raised per side through Max, which takes the higher of the two ratings.
    /// </summary>
    public static Assessment AssessDisk(Core.Data.DiskActivity disk)
    {
        ArgumentNullException.ThrowIfNull(disk);
        var level = AssessmentLevel.Unknown;
        var parts = new List<string>();
        if (disk.AverageReadMs is { } read && disk.Reads >= 100)
        {
            level = Max(level, read > 20 ? AssessmentLevel.Act : read > 10 ? AssessmentLevel.Note : AssessmentLevel.Ok);
            parts.Add($"læsning {N(read, 1)} ms");
        }

        if (disk.AverageWriteMs is { } write && disk.Writes >= 100)
        {
            // A volume with no data files is treated as holding the transaction log, and it gets
            // stricter write limits: over 15 ms is Act and over 5 ms is Note, against 20 and 10
            // for data files. For example, an 8 ms write average is Note on a log volume but Ok on
            // a data volume.
            var log = disk.DataFiles == 0;
            level = Max(level, write > (log ? 15 : 20) ? AssessmentLevel.Act : write > (log ? 5 : 10) ? AssessmentLevel.Note : AssessmentLevel.Ok);
            parts.Add($"skrivning {N(write, 1)} ms{(log ? " (log)" : "")}");
        }

        // Level is still Unknown only if neither side passed its guard, which relies on Unknown
        // ranking below Ok in the enum's numeric order used by Max.
        if (level == AssessmentLevel.Unknown)
        {
            return new Assessment(AssessmentLevel.Unknown, "For lidt I/O i perioden til at vurdere.");
        }

        var measure = $"{disk.Volume}: {string.Join(", ", parts)}.";
        return level switch
        {
            AssessmentLevel.Act => new Assessment(level, $"{measure} Brugerne mærker det.",
                "Tjek om disken er overbelastet (mange forespørgsler, der læser meget) eller langsom (storage, SAN, virtuel disk). Find de forespørgsler, der læser mest, før der købes hurtigere disk.", "analyse"),
            AssessmentLevel.Note => new Assessment(level, $"{measure} Lidt højt.",
                "Hold øje med, om det følger bestemte tidspunkter (backup, indexvedligehold, batchjob).", "analyse"),
            _ => new Assessment(level, $"{measure} Godt."),
        };
    }

    /// <summary>
    /// When an other-process series exists, the rule judges whole-server CPU by adding it to the
    /// SQL series. Three or more consecutive points over 80 % give Act, and the advice blames other
    /// processes when they average at least 20 % or more than SQL Server. For example, SQL at 70
    /// and other at 15 on three consecutive timestamps gives 85 % each time, a run of 3, and the
    /// SQL Server message.
    /// </summary>
    private static Assessment Cpu(IReadOnlyList<MetricPoint> sql, IReadOnlyList<MetricPoint>? other)
    {
        // Combine keeps the SQL series' timestamps, so totals follow SQL sampling and
        // other-process points at other timestamps are dropped.
        var all = other is { Count: > 0 } ? Combine(sql, other) : sql;
        var totalAverage = Average(all);
        var otherAverage = other is { Count: > 0 } ? Average(other) : 0;
        var highRun = LongestRun(all, v => v > 80);
        var measure = $"I gennemsnit {N(totalAverage, 0)} % samlet CPU, højst {N(Peak(all), 0)} %" +
                      (other is { Count: > 0 } ? $"; heraf {N(Average(sql), 0)} % SQL Server og {N(otherAverage, 0)} % andre processer." : ".");
        if (highRun >= Sustained)
        {
            return otherAverage >= 20 || otherAverage > Average(sql)
                ? new Assessment(AssessmentLevel.Act, $"{measure} CPU'en er vedvarende over 80 %, og en stor del bruges af andre processer.",
                    "Find hvilke programmer på serveren der bruger CPU'en (Jobliste/Ressourceovervågning): antivirus uden undtagelser for databasefiler, backup-agenter eller en AOS på samme server.")
                : new Assessment(AssessmentLevel.Act, $"{measure} SQL Server bruger vedvarende over 80 % af CPU'en.",
                    "Find forespørgslerne med højest CPU i analysen af tidsrummet og optimér dem (indexes, implicitte konverteringer); tjek MAXDOP og cost threshold for parallelism.",
                    "analyse?sortering=cpu");
        }

        // Below a sustained run, a total average above 60 % still earns Note, even if no single
        // run reached three points.
        return totalAverage > 60
            ? new Assessment(AssessmentLevel.Note, $"{measure} Højt, men ikke vedvarende over 80 %.",
                "Hold øje med spidsbelastninger, og se hvilke forespørgsler der bruger CPU'en.", "analyse?sortering=cpu")
            : new Assessment(AssessmentLevel.Ok, measure);
    }

    /// <summary>
    /// Act comes either from more than 30 % in three consecutive points, or from an average of at
    /// least 20 % that also exceeds SQL Server's average. If there is no SQL series, the 20 %
    /// average is enough on its own. Otherwise an average of 10 % or more gives Note.
    /// </summary>
    private static Assessment CpuOther(IReadOnlyList<MetricPoint> other, IReadOnlyList<MetricPoint>? sql)
    {
        var average = Average(other);
        var measure = $"Andre processer brugte i gennemsnit {N(average, 0)} % af CPU'en, højst {N(Peak(other), 0)} %.";
        return LongestRun(other, v => v > 30) >= Sustained || (average >= 20 && (sql is not { Count: > 0 } || average > Average(sql)))
            ? new Assessment(AssessmentLevel.Act, $"{measure} Det er meget for en databaseserver.",
                "Find programmet på serveren (Jobliste/Ressourceovervågning). Typisk antivirus uden undtagelser for .mdf/.ldf, backup-software eller en applikation på samme maskine.")
            : average >= 10
                ? new Assessment(AssessmentLevel.Note, measure, "Undersøg hvilke programmer der kører på serveren ud over SQL Server.")
                : new Assessment(AssessmentLevel.Ok, measure);
    }

    private static Assessment Ple(IReadOnlyList<MetricPoint> points, MetricContext context)
    {
        // The target scales linearly with buffer pool size and assumes 4 GB when it is unknown.
        // For example, 16 GB gives 300 * 16 / 4 = 1200 s, while 2 GB gives 150 s, which the next
        // line raises to 300.
        var scaledTarget = PleSecondsPer4Gb * (context.BufferPoolGb ?? 4) / 4;
        var target = Math.Max(PleSecondsPer4Gb, scaledTarget); // never demand less than the default rule allows
        var average = Average(points);
        var lowest = points.Min(p => p.Value);
        var median = Median(points);
        // A drop means the lowest point fell below half the median, for example a median of 1000 s
        // and a lowest of 400 s. The median > 0 guard stops a series of zeros from counting as a
        // drop.
        var dropped = median > 0 && lowest < median * 0.5;
        // Only an explicit false adds the hint; null, meaning unknown, adds nothing, and the empty
        // string lets the Ok branch below be reached.
        var maxServerSet = context.MaxServerMemorySet is false ? " max server memory er ikke sat, så SQL Server kan tage hukommelse fra Windows og andre programmer; sæt den (se konfigurationen)." : "";
        var measure = $"I gennemsnit {N(average, 0)} s, laveste {N(lowest, 0)} s. Grænsen er {N(target, 0)} s" +
                      (context.BufferPoolGb is { } gb ? $" ({N(PleSecondsPer4Gb, 0)} s pr. 4 GB af {N(gb, 0)} GB buffer pool)." : " (300 s pr. 4 GB buffer pool).");
        // The checks run in strict order: an average below target gives Act, then a drop or any
        // point below target gives Note, then an unset max server memory alone gives Note, and
        // only otherwise Ok.
        return average < target
            ? new Assessment(AssessmentLevel.Act, $"{measure} Data bliver ikke længe i hukommelsen, så der læses meget fra disk.{maxServerSet}",
                "Find forespørgslerne, der læser mest (analysen sorteret efter læsninger), og giv dem bedre indexes; overvej mere hukommelse, når de er effektive.",
                "analyse?sortering=laesninger")
            : dropped || lowest < target
                ? new Assessment(AssessmentLevel.Note, $"{measure} Faldt{(dropped ? " med mere end 50 %" : "")} undervejs: en forespørgsel har læst store mængder data og skubbet andet ud af hukommelsen.{maxServerSet}",
                    "Find tidspunktet for faldet i grafen og se, hvilke forespørgsler der læste mest i det tidsrum.", "analyse?sortering=laesninger")
                : maxServerSet.Length > 0
                    ? new Assessment(AssessmentLevel.Note, measure + maxServerSet, "Sæt max server memory.", "konfiguration")
                    : new Assessment(AssessmentLevel.Ok, $"{measure} Godt.");
    }

    /// <summary>
    /// Compilations are judged as a share of batch requests. Without a batch series, or with a zero
    /// batch average, the result is Unknown, which also avoids dividing by zero. Under 5 batches
    /// per second the share is ignored. For example, 30 compilations against 100 batches is a ratio
    /// of 0.3, shown as "30 %" and rated Act; a ratio of 0.15 gives Note.
    /// </summary>
    private static Assessment Compilations(IReadOnlyList<MetricPoint> compilations, IReadOnlyList<MetricPoint>? batches)
    {
        var average = Average(compilations);
        if (batches is not { Count: > 0 } || Average(batches) <= 0)
        {
            return new Assessment(AssessmentLevel.Unknown, $"I gennemsnit {N(average, 1)} kompileringer pr. sekund; batch requests mangler til sammenligning.");
        }

        var ratio = average / Average(batches);
        var measure = $"I gennemsnit {N(average, 1)} kompileringer pr. sekund = {N(100 * ratio, 0)} % af batches.";
        return Average(batches) < 5
            ? new Assessment(AssessmentLevel.Ok, $"{measure} Så lidt arbejde, at andelen ikke betyder noget.")
            : ratio > 0.2
                ? new Assessment(AssessmentLevel.Act, $"{measure} Mange forespørgsler får en ny plan hver gang, hvilket koster CPU.",
                    "Find ad hoc-forespørgsler med literaler i plan cache; brug parametre, slå 'optimize for ad hoc workloads' til, og overvej forced parameterization for databasen. I AX: undgå 'Use literals'.",
                    "ventetyper/RESOURCE_SEMAPHORE_QUERY_COMPILE")
                : ratio > 0.1
                    ? new Assessment(AssessmentLevel.Note, $"{measure} Lidt højt.", "Hold øje med CPU; se efter forespørgsler med literaler.")
                    : new Assessment(AssessmentLevel.Ok, $"{measure} Planer genbruges fint.");
    }

    /// <summary>
    /// Serves counters that should stay at zero. Any non-zero point gives at least Note, and a run
    /// of Sustained or more consecutive non-zero points gives Act. For example, values 0, 2, 3, 0,
    /// 1 have a longest run of 2 and a peak of 3, with 3 of 5 points above zero, so the result is
    /// Note.
    /// </summary>
    private static Assessment SustainedCount(IReadOnlyList<MetricPoint> points, string none, string what, string action, string link)
    {
        var run = LongestRun(points, v => v > 0);
        var peak = Peak(points);
        if (run == 0)
        {
            return new Assessment(AssessmentLevel.Ok, none);
        }

        var measure = $"{N(peak, 0)} {what} (højst); over 0 i {points.Count(p => p.Value > 0)} af {points.Count} målinger.";
        return run < Sustained
            ? new Assessment(AssessmentLevel.Note, $"{measure} Kortvarigt.", action, link)
            : new Assessment(AssessmentLevel.Act, $"{measure} Det varede ved.", action, link);
    }

    /// <summary>
    /// Peak decides the level together with a growth check: 1024 MB or more, or a growing series,
    /// gives Act, and 512 MB or more gives Note. When both apply, the text names the growth rather
    /// than the size.
    /// </summary>
    private static Assessment VersionStore(IReadOnlyList<MetricPoint> points)
    {
        var measure = $"I gennemsnit {N(Average(points), 0)} MB, højst {N(Peak(points), 0)} MB.";
        // The values are put into timestamp order first, so the growth check sees them
        // chronologically whatever order the caller passed.
        var trend = points.OrderBy(p => p.At).Select(p => p.Value).ToList();
        var growing = Core.Data.TempdbAnalysis.IsGrowing(trend);
        return Peak(points) >= 1024 || growing
            ? new Assessment(AssessmentLevel.Act, $"{measure}{(growing ? " Den vokser støt." : " Over 1 GB.")}",
                "Find den ældste snapshot-transaktion og lange transaktioner (Lige nu på instansens side) og få dem afsluttet.", "#aktivitet")
            : Peak(points) >= 512
                ? new Assessment(AssessmentLevel.Note, measure, "Hold øje med, om den falder igen.")
                : new Assessment(AssessmentLevel.Ok, measure);
    }

    /// <summary>
    /// Only a busy instance can get Note: the average must be at least 10 and the peak more than
    /// twice the average. For example, an average of 40 with a peak of 95 gives Note, while an
    /// average of 5 with a peak of 30 stays Ok.
    /// </summary>
    private static Assessment Connections(IReadOnlyList<MetricPoint> points)
    {
        var average = Average(points);
        var peak = Peak(points);
        var measure = $"I gennemsnit {N(average, 0)} forbindelser, højst {N(peak, 0)}.";
        return average >= 10 && peak > 2 * average
            ? new Assessment(AssessmentLevel.Note, $"{measure} Antallet steg kraftigt undervejs.",
                "Se om det skyldes flere brugere, eller sessioner der hænger (blocking) eller ikke lukkes.", "analyse#blocking")
            : new Assessment(AssessmentLevel.Ok, measure);
    }

    private static List<MetricPoint> Combine(IReadOnlyList<MetricPoint> a, IReadOnlyList<MetricPoint> b)
    {
        // When b has several points with the same timestamp, only the first value is used, so the
        // dictionary build cannot fail on duplicate keys.
        var other = b.GroupBy(p => p.At).ToDictionary(g => g.Key, g => g.First().Value);
        // Timestamps missing from b add 0, and the with expression makes new points, leaving a's
        // points unchanged.
        return a.Select(p => p with { Value = p.Value + (other.TryGetValue(p.At, out var v) ? v : 0) }).ToList();
    }

    /// <summary>
    /// Points are walked in timestamp order, and the count resets on every point that fails the
    /// predicate. For example, with v &gt; 80, the values 85, 90, 70, 95, 96, 97 give runs of 2 and
    /// 3, so the result is 3.
    /// </summary>
    private static int LongestRun(IReadOnlyList<MetricPoint> points, Func<double, bool> predicate)
    {
        int best = 0, run = 0;
        foreach (var point in points.OrderBy(p => p.At))
        {
            run = predicate(point.Value) ? run + 1 : 0;
            best = Math.Max(best, run);
        }

        return best;
    }

    /// <summary>
    /// An empty series yields 0 instead of the exception that Enumerable.Average would throw.
    /// </summary>
    private static double Average(IReadOnlyList<MetricPoint> points) => points.Count == 0 ? 0 : points.Average(p => p.Value);

    private static double Peak(IReadOnlyList<MetricPoint> points) => points.Count == 0 ? 0 : points.Max(p => p.Value);

    private static double Median(IReadOnlyList<MetricPoint> points)
    {
        var values = points.Select(p => p.Value).Order().ToList();
        // An even count averages the two middle values; for example, 100, 200, 300, 400 gives (200
        // + 300) / 2 = 250.
        return values.Count == 0 ? 0 : values.Count % 2 == 1 ? values[values.Count / 2] : (values[values.Count / 2 - 1] + values[values.Count / 2]) / 2;
    }

    /// <summary>
    /// Compares levels by their underlying integers, so the ranking is whatever numeric order the
    /// enum declares.
    /// </summary>
    private static AssessmentLevel Max(AssessmentLevel a, AssessmentLevel b) => (AssessmentLevel)Math.Max((int)a, (int)b);

    /// <summary>Numbers in Danish notation: the thousands separator is part of how a Danish reader reads the number.</summary>
    private static readonly System.Globalization.CultureInfo Danish = System.Globalization.CultureInfo.GetCultureInfo("da-DK");

    /// <summary>
    /// The "N" format adds group separators with the given number of decimals; in da-DK, 1234.5
    /// with one decimal becomes "1.234,5".
    /// </summary>
    private static string N(double value, int decimals) => value.ToString("N" + decimals, Danish);
}
