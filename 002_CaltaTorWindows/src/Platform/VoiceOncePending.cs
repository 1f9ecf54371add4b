/*
 * Holds a draft together with two flags that both start false.
 */
using CaltaTor.Core;

namespace CaltaTor.Windows.Platform;

/// <summary>
/// Immutable record, so a changed flag needs a new instance, e.g. via "with".
/// </summary>
public sealed record VoiceOncePending(VoiceOnceDraft Draft, bool Attempted = false, bool Confirmed = false);
