/*
 * Groups one database's results: number sequences and RecId sequences, each paired with a text
 * field for when that kind could not be measured, plus notes. The lists default to empty.
 */
using System.Runtime.CompilerServices;

namespace OblaLin.Core.DynamicsAx;

public sealed record AxSequenceDatabase
{
    public required string Database { get; init; }
    public AxVersion? Version { get; init; }

    public string? NumberSequencesNotMeasurable { get; init; }
    public IReadOnlyList<AxNumberSequence> NumberSequences { get; init; } = [];

    public string? RecIdsNotMeasurable { get; init; }
    public IReadOnlyList<AxRecIdSequence> RecIds { get; init; } = [];
    public IReadOnlyList<string> Notes { get; init; } = [];
}
