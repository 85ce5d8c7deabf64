/*
 * Maps the latest rule outcomes for one instance onto an audit-style status for each control,
 * where a control groups one or more rule ids. StatusOn keeps only the states for that instance
 * and the control's rules, then decides in a fixed order: no matching state, any finding, then the
 * first rule's manual-check, not-applicable or passed outcome. The static All list holds the
 * predefined controls.
 */
namespace OblaLin.Reports;

using OblaLin.Rules.Engine;
using OblaLin.Repository;

/// <summary>Et kontroltema i revisionsperspektiv – samler en håndfuld regler.</summary>
public sealed record ComplianceControl(string Name, string Description, params string[] Rules)
{
    /// <summary>Kontrollens status for én instans ud fra de seneste regelresultater.</summary>
    public ControlStatus StatusOn(string instance, IEnumerable<InstanceRuleState> states)
    {
        // Instance names are compared exactly and ordinally, and states for rules outside the
        // control never affect the result.
        var mine = states.Where(s => s.Instance == instance && Rules.Contains(s.RuleId)).ToList();
        if (mine.Count == 0)
        {
            return ControlStatus.NotMeasured;
        }

        // A finding on any of the control's rules outranks everything else, so for Integritetstjek
        // a finding on SQLI-DB-010 gives NotMet even when SQLI-DB-009 passed.
        if (mine.Any(s => s.Outcome == RuleOutcome.Findings))
        {
            return ControlStatus.NotMet;
        }

        // Uden fejl afgøres kontrollen af dens første regel.
        if (mine.Any(s => s.RuleId == Rules[0] && s.Outcome == RuleOutcome.ManualCheck))
        {
            return ControlStatus.ManualCheck;
        }

        if (mine.Any(s => s.RuleId == Rules[0] && s.Outcome == RuleOutcome.NotApplicable))
        {
            return ControlStatus.NotApplicable;
        }

        // If the first rule has no state, or an outcome not tested above, the control counts as
        // not measured even when its other rules passed.
        return mine.Any(s => s.RuleId == Rules[0] && s.Outcome == RuleOutcome.Passed)
            ? ControlStatus.Met
            : ControlStatus.NotMeasured;
    }

    /// <summary>De kontroller et revisionsreview typisk spørger til.</summary>
    public static readonly IReadOnlyList<ComplianceControl> All =
    [
        new("Supporteret version", "SQL Server-versionen har support (sikkerhedsopdateringer) fra Microsoft.", "SQLI-VER-001"),
        new("Opdateret", "Seneste cumulative update eller sikkerhedsopdatering er installeret.", "SQLI-VER-002"),
        new("Fuld backup", "Alle databaser har en nylig fuld backup.", "SQLI-DB-007"),
        new("Log-backup", "Databaser i FULL recovery får taget log-backup.", "SQLI-DB-008"),
        new("Integritetstjek", "DBCC CHECKDB er kørt for nylig, og der er ingen registrerede korrupte sider.", "SQLI-DB-009", "SQLI-DB-010"),
        new("Sidekontrol", "Databaserne bruger PAGE_VERIFY CHECKSUM.", "SQLI-DB-004"),
        new("Tilgængelighed", "Alle databaser er online, og availability groups er sunde.", "SQLI-DB-001", "SQLI-AG-001"),
        new("Hærdning", "xp_cmdshell er slået fra, og ingen databaser er TRUSTWORTHY.", "SQLI-CFG-008", "SQLI-DB-005"),
        new("Vedligeholdelsesjobs", "SQL Agent kører, og jobs fejler ikke.", "SQLI-JOB-001", "SQLI-JOB-002"),
    ];
}
