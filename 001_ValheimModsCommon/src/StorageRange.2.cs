using System;

namespace ValheimMods.Common
{
    /// <summary>Shared configuration limits for storage-aware crafting.</summary>
    public static class StorageRange
    {
        /// <summary>Default distance from the player.</summary>
        public const float DefaultRadius = 20f;
        /// <summary>Smallest supported container-search radius.</summary>
        public const float MinimumRadius = 1f;
        /// <summary>Largest supported container-search radius.</summary>
        public const float MaximumRadius = 100f;
        /// <summary>Crafting-station reach.</summary>
        public const float StationReach = 20f;

        /// <summary>Normalizes unusual values to a finite bounded radius.</summary>
        public static float Clamp(float radius)
        {
            return float.IsNaN(radius) ? DefaultRadius
                : Math.Min(MaximumRadius, Math.Max(MinimumRadius, radius));
        }
    }
}
