namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// Dynamics 365 Finance and Operations.
///
/// Reuses the 2012 scans as they stand, with its own schema file.
/// </summary>
public sealed class FinanceOperationsAdapter : Ax2012Adapter
{
    public override IReadOnlyList<AxVersion> Versions => [AxVersion.FinanceOperations];

    /// <summary>
    /// Only the schema file differs; every scan is inherited from 2012.
    /// </summary>
    public override string SchemaFileName => "schema-fo";
}
