/*
 * Immutable value holding one publication batch's identity, destination, ids, three status flags
 * and confirmed count.
 */
using System.Collections.Immutable;

namespace CaltaTor.Core;

/// <summary>
/// Record equality compares Ids by underlying array reference, not by element contents.
/// </summary>
public sealed record PublicationBatchIntent(
    string Owner,
    string DraftId,
    string RecipeSha256,
    PublicationDestination Destination,
    ImmutableArray<string> Ids,
    bool Attempted,
    bool Unknown,
    bool Completed,
    int ConfirmedCount);
