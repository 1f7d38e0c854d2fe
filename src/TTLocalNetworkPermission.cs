using UnityEngine;

/// <summary>
/// Local-network permission gate for browsing LAN sessions.
/// Prewarm is kept as a public entry point and currently does nothing.
/// </summary>
public static class TTLocalNetworkPermission
{
    /// <summary>
    /// Callers may invoke this unconditionally; it has no effect.
    /// </summary>
    public static void Prewarm()
    {
        // Intentionally empty; safe to call on every platform.
    }
}
