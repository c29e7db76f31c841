/*
 * Bundles what a TRF import yields: tournament, players, rounds, warnings, header and declared
 * results, each initialised so none starts null.
 */
using System.Collections.Generic;
using Pribeno.Core.Models;

namespace Pribeno.Core.Services;

/// <summary>
/// Both values are nullable, so either may be absent.
/// </summary>
public sealed record TrfDeclaredResult(double? Points, int? Rank);

public sealed class TrfImportResult
{
    public Tournament Tournament { get; init; } = new();
    public List<TournamentPlayer> Players { get; init; } = [];
    public List<Round> Rounds { get; init; } = [];
    public List<TrfImportWarning> Warnings { get; init; } = [];
    public TrfHeader Header { get; init; } = new();
    public Dictionary<int, TrfDeclaredResult> DeclaredResults { get; init; } = new();
}
