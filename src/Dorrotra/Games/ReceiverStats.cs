/*
 * Keeps thread-safe counters and last-seen values for an event receiver. Each recording method
 * takes the single lock, bumps one count and updates timestamps or the last error. Snapshot copies
 * every field under the same lock, so readers never see a half-updated set. Acknowledgements count
 * only against the most recently forwarded event id.
 */
using System;

namespace Dorrotra.Games;

internal sealed record ReceiverStatsSnapshot(
    bool Listening,
    long Received,
    long Rejected,
    long Duplicate,
    long Forwarded,
    long AckedByGame,
    long AckedByOverlay,
    DateTimeOffset? LastRequestAt,
    DateTimeOffset? LastEventAt,
    string? LastEventId,
    string? LastError,
    DateTimeOffset? LastSimulationOkAt);

internal sealed class ReceiverStats
{
    private readonly object gate = new();
    private bool listening;
    private long received;
    private long rejected;
    private long duplicate;
    private long forwarded;
    private long ackedByGame;
    private long ackedByOverlay;
    private DateTimeOffset? lastRequestAt;
    private DateTimeOffset? lastEventAt;
    private DateTimeOffset? lastSimulationOkAt;
    private string? lastEventId;
    private string? lastError;

    /// <summary>
    /// A null error leaves any earlier lastError in place, so toggling listening off without a
    /// message keeps the previous error visible.
    /// </summary>
    public void SetListening(bool value, string? error = null) { lock (gate) { listening = value; if (error is not null) lastError = error; } }
    public void Request() { lock (gate) { received++; lastRequestAt = DateTimeOffset.UtcNow; } }
    public void Reject(string error) { lock (gate) { rejected++; lastError = error; } }
    public void Duplicate() { lock (gate) { duplicate++; lastError = "Doppeltes Ereignis verworfen"; } }
    /// <summary>
    /// A successful forward clears lastError, and a simulation event gets exactly the same
    /// timestamp as lastEventAt.
    /// </summary>
    public void Forward(string id, bool simulation) { lock (gate) { forwarded++; lastEventAt = DateTimeOffset.UtcNow; lastEventId = id; if (simulation) lastSimulationOkAt = lastEventAt; lastError = null; } }
    /// <summary>
    /// Acks for older ids are dropped: forward A, forward B, then ack A leaves ackedByGame
    /// unchanged.
    /// </summary>
    public void AckGame(string id) { lock (gate) if (id == lastEventId) ackedByGame++; }
    public void AckOverlay(string id) { lock (gate) if (id == lastEventId) ackedByOverlay++; }
    public ReceiverStatsSnapshot Snapshot() { lock (gate) return new(listening, received, rejected, duplicate, forwarded, ackedByGame, ackedByOverlay, lastRequestAt, lastEventAt, lastEventId, lastError, lastSimulationOkAt); }
}

internal sealed record ReceiverEvent(string Json, string Id, bool Simulation);
