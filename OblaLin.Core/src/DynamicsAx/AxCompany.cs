namespace OblaLin.Core.DynamicsAx;

/// <summary>A company (legal entity) registered in the Dynamics AX instance.</summary>
public sealed record AxCompany(string Id, string Name, bool IsVirtual);
