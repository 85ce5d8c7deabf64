/*
 * Enum of the four measures by which top queries are ordered.
 */
using System.Text.Json;

namespace OblaLin.Repository;

public enum TopQueryOrder { Cpu, Duration, Reads, Executions }
