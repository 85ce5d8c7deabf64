namespace OblaLin.Core.DynamicsAx;

/// <summary>Dynamics AX-versionen; Unknown hvis den ikke kan bestemmes.</summary>
public enum AxVersion
{
    /// <summary>
    /// Unknown is 0, the default value.
    /// </summary>
    Unknown,
    Axapta30,
    Ax40,
    Ax2009,
    Ax2012,
    Ax2012R2,
    FinanceOperations,
}
