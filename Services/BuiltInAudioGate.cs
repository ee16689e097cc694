namespace DynamicIsland.Services;

/// <summary>
/// Cross-player claim for the built-in audio loopback reads.
///
/// Only one owner holds the claim at a time. A new owner evicts the previous
/// one by invoking the stop action it registered; an owner gives the claim
/// back through Release.
/// </summary>
public static class BuiltInAudioGate
{
    static readonly object Sync = new();
    static object? _owner;
    static Action? _stopOwner;

    /// <summary>
    /// Claiming again as the current owner keeps the first stop action and evicts nobody.
    /// </summary>
    public static void Claim(object owner, Action stopOwner)
    {
        Action? evict = null;
        lock (Sync)
        {
            if (_owner != owner)
            {
                evict = _stopOwner;
                _owner = owner;
                _stopOwner = stopOwner;
            }
        }
        // Runs outside the lock, so a stop action that calls Claim or Release cannot deadlock. Its
        // exceptions are swallowed, so the new claim stands.
        if (evict != null) { try { evict(); } catch { } }
    }

    public static void Release(object owner)
    {
        lock (Sync)
        {
            // A release from a previous owner is ignored.
            if (_owner == owner) { _owner = null; _stopOwner = null; }
        }
    }
}
