/*
 * Helpers for database rules: the ONLINE databases from the snapshot, a subject text for findings,
 * and an age measured against the context clock.
 */
using OblaLin.Core.Data;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Databases;

internal static class Databases
{
    public static IEnumerable<DatabaseInfo> Online(RuleContext context) =>
        context.Data.Get<DatabaseSnapshot>().Databases.Where(d => d.State == "ONLINE");

    public static string Subject(DatabaseInfo database) => "database: " + database.Name;

    /// <summary>
    /// A null time counts from DateTime.MinValue, which gives a very large age.
    /// </summary>
    public static TimeSpan Age(RuleContext context, DateTime? time) =>
        context.Now.UtcDateTime - (time ?? DateTime.MinValue);
}
