/*
 * One raw RecId sequence row per table and company, with optional maximum and table name.
 */
namespace OblaLin.Core.DynamicsAx;

public sealed record AxRecIdRow(int TableId, string Company, long NextVal, long? MaxVal, string? TableName);
