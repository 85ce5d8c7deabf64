/*
 * Service details; Items uses each Name and Account as a ServiceAccount item.
 */
namespace OblaLin.Core.Data;

public sealed record ServiceInfo(string Name, string? Account, string? StartupType, string? Status, bool? InstantFileInitialization);
