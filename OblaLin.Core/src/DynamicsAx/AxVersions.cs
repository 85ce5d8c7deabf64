namespace OblaLin.Core.DynamicsAx;

/// <summary>Tekster og egenskaber for en <see cref="AxVersion"/>.</summary>
public static class AxVersions
{
    public static string Text(AxVersion version) => version switch
    {
        AxVersion.Axapta30 => "Axapta 3.0",
        AxVersion.Ax40 => "AX 4.0",
        AxVersion.Ax2009 => "AX 2009",
        AxVersion.Ax2012 => "AX 2012",
        AxVersion.Ax2012R2 => "AX 2012 R2/R3",
        AxVersion.FinanceOperations => "Dynamics 365 F&O",
        _ => "ukendt AX-version",
    };

    public static string ShortText(AxVersion version) => version switch
    {
        AxVersion.Axapta30 => "3.0",
        AxVersion.Ax40 => "4.0",
        AxVersion.Ax2009 => "2009",
        AxVersion.Ax2012 => "2012",
        AxVersion.Ax2012R2 => "2012 R2",
        AxVersion.FinanceOperations => "F&O",
        _ => "ukendt",
    };

    /// <summary>Om skemaet for versionen er afprøvet mod kundedata.</summary>
    public static bool IsVerified(AxVersion version) =>
        version is AxVersion.Ax2009 or AxVersion.Ax2012 or AxVersion.Ax2012R2;

    public static string VerificationText(AxVersion version) =>
        version == AxVersion.Unknown ? "Versionen kunne ikke bestemmes."
        : IsVerified(version) ? $"Skemaet for {Text(version)} er afprøvet mod kundedata."
        : $"Skemaet for {Text(version)} er ikke afprøvet mod kundedata; sammenlign tallene med AX.";

    /// <summary>Om batchtiderne gemmes i UTC (fra AX 2009); ellers som lokal dato og sekunder efter midnat.</summary>
    public static bool HasUtcBatchTimes(AxVersion version) =>
        AxSchemaAdapter.For(version) is { LocalBatchTimes: false };
}
