using System.Text.Json.Nodes;

namespace CaltaTor.Core;

/// <summary>Single-use voice message draft identity.</summary>
public sealed record VoiceOnceDraft(string Owner, string Chat, string Id, int Duration, string Reply, int Ttl, int Size, string Sha256);

/// <summary>Rejection reported before the voice message was published.</summary>
public sealed class VoiceOncePrePublicationRejected(string message) : ClientException(message);
