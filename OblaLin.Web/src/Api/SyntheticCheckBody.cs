/*
 * Records for synthetic-check request data: a full definition with optional server, timing and
 * password, and a patch holding only an optional pause flag.
 */
using OblaLin.Core.SyntheticChecks;

namespace OblaLin.Web.Api;

public sealed record SyntheticCheckBody(
    string Name,
    string Kind,
    int? ServerId,
    int? IntervalSeconds,
    int? TimeoutSeconds,
    SyntheticCheckSettings Settings,
    string? Password);

public sealed record SyntheticCheckPatch(bool? Paused);
