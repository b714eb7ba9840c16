/*
 * Keeps the storage search radius within bounds: NaN falls back to 20, 0.2 becomes 1, and 150
 * becomes 100.
 */
using System;

namespace ValheimMods.Common;

public static class StorageRange
{
    public const float DefaultRadius = 20f;
    public const float MinimumRadius = 1f;
    public const float MaximumRadius = 100f;
    public const float StationReach = 20f;

    public static float Clamp(float radius)
    {
        return float.IsNaN(radius) ? DefaultRadius : Math.Min(MaximumRadius, Math.Max(MinimumRadius, radius));
    }
}
