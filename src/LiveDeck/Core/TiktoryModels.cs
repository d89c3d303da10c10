namespace LiveDeck.Core;

/// <summary>Einzelner Knoten eines Tiktory-Spielablaufs.</summary>
public sealed record TiktoryNode(string Id, string Name);

/// <summary>
/// Ein Tiktory-Spielablauf mit seinen Knoten.
/// </summary>
public sealed record TiktoryFlow(string Id, string Name, List<TiktoryNode> Nodes);

/// <summary>Übersichtsdaten einer Tiktory-Stream-Session.</summary>
public sealed record TiktoryStreamSummary(
    string Id,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    long TotalDiamonds,
    long PeakViewers,
    double AverageViewers,
    double EngagementRate)
{
    /// <summary>
    /// An open session (EndedAt null) gets the "LIVE · " prefix and its duration runs to now.
    /// Minutes are truncated, so 89.8 shows as 89. Negative spans, such as a start time later than
    /// the end, show as 0.
    /// </summary>
    public string Display =>
        $"{(EndedAt is null ? "LIVE · " : "")}{StartedAt.ToLocalTime():dd.MM.yyyy HH:mm} · " +
        $"{Math.Max(0L, (long)((EndedAt ?? DateTimeOffset.UtcNow) - StartedAt).TotalMinutes)} Min. · " +
        $"{TotalDiamonds:N0} Diamanten";
}

/// <summary>Zähler einer Stream-Session.</summary>
public sealed record TiktoryCounters(
    long Diamonds, long Likes, long Comments, long Shares,
    long Follows, long Subscribes, long Gifts, long TotalJoins,
    long NewViewers, long ReturningViewers);

/// <summary>Ein Eintrag der Diamanten-Bestenliste einer Session.</summary>
public sealed record TiktoryGifter(string Name, long Diamonds, string? AvatarUrl = null);

/// <summary>Ein Eintrag der Chatter-Bestenliste einer Session.</summary>
public sealed record TiktoryChatter(string Name, long Messages, long Likes, long Shares, string? AvatarUrl = null);
