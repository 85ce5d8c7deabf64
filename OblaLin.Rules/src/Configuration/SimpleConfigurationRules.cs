/*
 * Builds the fixed list of single-option rules, each a ConfigurationOptionRule with its own
 * identifier, problem predicate, severity, texts, recommended value and documentation reference.
 * Three of them flag an option that is on (priority boost, lightweight pooling, xp_cmdshell) and
 * recommend 0. Two flag an option that is off (backup compression default, remote admin
 * connections) and recommend 1. Every entry requires the view server state capability. Only the
 * backup compression entry has an applicability predicate, which skips Express edition.
 */
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Configuration;

/// <summary>
/// Enkle regler, der kun læser én indstilling og sammenligner den med en anbefalet værdi. Samlet i én
/// klasse, fordi hver især er for lille til at fortjene sin egen fil.
/// </summary>
public static class SimpleConfigurationRules
{
    /// <summary>
    /// Evaluated on every call, so each caller gets new rule instances. The backup compression
    /// entry passes its predicate and capability list positionally, while the others name requires
    /// and keep the default null predicate. Each predicate sees the value in use, so a setting
    /// changed with sp_configure but not yet reconfigured is judged by its running value.
    /// </summary>
    public static IEnumerable<IRule> Create() =>
    [
        new ConfigurationOptionRule(
            "SQLI-CFG-006", "priority boost", v => v != 0,
            Severity.Critical,
            "Priority boost er slået til",
            "Priority boost hæver SQL Servers trådprioritet over resten af Windows. Det kan udsulte "
            + "operativsystemet, netværk og cluster-tjenester, så serveren bliver ustabil eller en "
            + "failover-cluster tror, noden er død. Microsoft har markeret indstillingen som forældet.",
            "Slå priority boost fra. Ændringen kræver genstart af SQL Server-tjenesten.",
            0, Docs.Learn("priority boost", "database-engine/configure-windows/configure-the-priority-boost-server-configuration-option"),
            requires: [Capability.ViewServerStatePermission]),

        new ConfigurationOptionRule(
            "SQLI-CFG-007", "lightweight pooling", v => v != 0,
            Severity.Critical,
            "Lightweight pooling (fiber mode) er slået til",
            "Fiber mode får SQL Server til at planlægge fibre i stedet for tråde. Det understøttes ikke "
            + "af blandt andet CLR, distribuerede transaktioner og mange komponenter, og det giver sjældent "
            + "en målbar gevinst på moderne hardware.",
            "Slå lightweight pooling fra, medmindre Microsoft Support har anbefalet det til netop denne workload.",
            0, Docs.Learn("lightweight pooling", "database-engine/configure-windows/lightweight-pooling-server-configuration-option"),
            requires: [Capability.ViewServerStatePermission]),

        new ConfigurationOptionRule(
            "SQLI-CFG-008", "xp_cmdshell", v => v != 0,
            Severity.Medium,
            "xp_cmdshell er slået til",
            "xp_cmdshell lader T-SQL køre vilkårlige kommandoer i Windows med SQL Server-tjenestekontoens "
            + "rettigheder. Et SQL injection-hul eller en kompromitteret sysadmin-konto bliver dermed til "
            + "adgang til hele serveren.",
            "Slå xp_cmdshell fra. Opgaver der kræver kommandolinjen, bør køre som SQL Agent-jobtrin med en proxy-konto.",
            0, Docs.Learn("xp_cmdshell", "database-engine/configure-windows/xp-cmdshell-server-configuration-option"),
            requires: [Capability.ViewServerStatePermission]),

        new ConfigurationOptionRule(
            "SQLI-CFG-009", "backup compression default", v => v == 0,
            Severity.Low,
            "Backup-komprimering er ikke standard",
            "Komprimerede backups er typisk 3-5 gange mindre og hurtigere, fordi flaskehalsen oftest er "
            + "I/O og ikke CPU. Uden standardindstillingen skal hvert backup-job selv huske WITH COMPRESSION.",
            "Slå backup compression default til. Undlad kun, hvis databaserne allerede er krypteret med "
            + "TDE før 2016 eller data i forvejen er komprimeret.",
            1, Docs.Learn("backup compression default", "database-engine/configure-windows/view-or-configure-the-backup-compression-default-server-configuration-option"),
            c => c.Instance.EngineEdition is not EngineEdition.Express,
            [Capability.ViewServerStatePermission]),

        new ConfigurationOptionRule(
            "SQLI-CFG-010", "remote admin connections", v => v == 0,
            Severity.Low,
            "Dedicated Admin Connection kan kun bruges lokalt",
            "Når SQL Server hænger (fx ved worker thread exhaustion), er Dedicated Admin Connection (DAC) "
            + "ofte eneste vej ind. Som standard virker den kun fra selve serveren, som man måske ikke kan "
            + "logge på i den situation.",
            "Slå remote admin connections til, så DAC kan bruges med ADMIN: fra en anden maskine.",
            1, Docs.Learn("remote admin connections", "database-engine/configure-windows/remote-admin-connections-server-configuration-option"),
            requires: [Capability.ViewServerStatePermission]),
    ];
}
