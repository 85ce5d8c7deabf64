/*
 * One tempdb file; Items counts entries whose Type is not "LOG".
 */
namespace OblaLin.Core.Data;

public sealed record TempdbFile(string Name, string Type, long SizeMb, string Growth, string MaxSize);
