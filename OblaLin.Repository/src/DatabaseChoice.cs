/*
 * Pairs a database name with two per-database boolean flags.
 */
namespace OblaLin.Repository;

public sealed record DatabaseChoice(string DatabaseName, bool Monitored, bool SendDynamicsAxToHub);
