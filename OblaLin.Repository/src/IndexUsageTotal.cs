/*
 * Immutable positional record pairing one index's read and write counts with a day count and the
 * first and last day covered.
 */
using System;
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using OblaLin.Core;
using OblaLin.Core.Findings;

namespace OblaLin.Repository;

public sealed record IndexUsageTotal(
    string DatabaseName,
    string SchemaName,
    string TableName,
    string IndexName,
    long Reads,
    long Writes,
    int Days,
    DateTime FirstDay,
    DateTime LastDay);
