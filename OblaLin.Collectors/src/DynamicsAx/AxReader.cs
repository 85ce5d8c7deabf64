// One place for what a failed read of an AX table is worth, so a locked table never takes the
// database down with it.
using OblaLin.Core.DynamicsAx;

namespace OblaLin.Collectors.DynamicsAx;

/// <summary>
/// Runs one AX query inside the database at its isolation level and returns a failure as text
/// instead of throwing, while cancellation still throws.
/// </summary>
internal static class AxReader
{
    public const string LockTimeoutText = "Ikke målt denne gang: AX-tabellen var låst i mere end 2 sekunder, og OblaLin venter ikke på AX' låse. Prøves igen ved næste indsamling.";

    public static async Task<(List<T>? Rows, string? NotMeasurable)> ReadAsync<T>(CollectorContext context, AxDatabase database, AxQuery? query, Func<Row, T> map)
    {
        // A null query means nothing to read and no problem; a query without SQL carries its own
        // reason.
        if (query is null)
            return (null, null);

        if (query.Sql is not { } sql)
            return (null, query.NotMeasurable);
        try
        {
            var rows = await Db.QueryAsync(context.Connection, AxSql.InDatabase(database.Database, sql, database.Isolation), map, timeoutSeconds: AxSql.CommandTimeoutSeconds, context.CancellationToken).ConfigureAwait(false);
            return (rows, null);
        }
        catch (System.Data.Common.DbException ex) when (!context.CancellationToken.IsCancellationRequested)
        {
            // These four error numbers are treated as denied access, and the text names the tables
            // that still need read access.
            var text = Db.ErrorNumber(ex) switch
            {
                AxSql.LockTimeoutError => LockTimeoutText,
                229 or 230 or 297 or 916 => $"Ikke målbar: adgang nægtet. {AxReadAccess.NotMeasurable(database, AxReadAccess.Tables(database))}",
                _ => $"Ikke målbar: læsningen fejlede ({ex.Message}).",
            };
            return (null, text);
        }
    }

    /// <summary>
    /// An exact text comparison, so only the lock-timeout message counts as transient, and editing
    /// that message changes what matches.
    /// </summary>
    public static bool IsTransient(string? problem) => problem == LockTimeoutText;
}
