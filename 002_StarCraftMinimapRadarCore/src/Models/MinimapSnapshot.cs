/*
 * Immutable per-frame minimap analysis result with red pixel counts, movement clusters and capture
 * time.
 */
namespace StarCraftMinimapRadar.Core.Models;

public sealed record MinimapSnapshot(
    int EnemyPixels,
    int NewlyRedPixels,
    int BaseRedPixels,
    int TotalPixels,
    IReadOnlyList<MovementPoint> Movements,
    DateTime CapturedAt)
{
    /// <summary>
    /// Expression-bodied, so each access builds a new zeroed instance.
    /// </summary>
    public static MinimapSnapshot Empty =>
        new(0, 0, 0, 0, Array.Empty<MovementPoint>(), DateTime.MinValue);
}
