/*
 * Binds a storage radius setting, then registers a Cultivator placement hook whose radius comes
 * from a delegate that reads the setting on every use. Later config edits therefore apply without
 * registering again. The registration handle is kept until the plugin is destroyed.
 */
using BepInEx;
using BepInEx.Configuration;
using ValheimMods.Common;
using ValheimMods.Common.Placement;

namespace FarmFromStorage;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInProcess("valheim.exe")]
// Soft dependency on the Build From Storage plugin so that it loads first when present.
[BepInDependency("jalrivia.valheim.buildfromstorage", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class FarmFromStoragePlugin : BaseUnityPlugin
{
    public const string PluginName = "FarmFromStorage";
    public const string PluginAuthor = "Jalrivia";
    public const string PluginGuid = "jalrivia.valheim.farmfromstorage";
    public const string PluginVersion = "1.0.0";

    private const string StorageRadiusDescription =
        "How far, in meters, FarmFromStorage searches for storage around you (a sphere centred on " +
        "your character). Allowed range: 1 to 100. Only closed storage currently owned by your " +
        "client is used.";

    private ConfigEntry<float> _storageRadius = null!;
    private PlacementStorage?  _placementStorage;

    /// <summary>
    /// Falls back to 20 while the entry is still null, and always passes the value through
    /// StorageRange.Clamp before it is used.
    /// </summary>
    private float StorageRadius =>
        StorageRange.Clamp(_storageRadius?.Value ?? StorageRange.DefaultRadius);

    private void Awake()
    {
        _storageRadius = Config.Bind(
            "Storage",
            "Storage radius",
            StorageRange.DefaultRadius,
            new ConfigDescription(
                StorageRadiusDescription,
                new AcceptableValueRange<float>(StorageRange.MinimumRadius, StorageRange.MaximumRadius)));

        _placementStorage = PlacementStorage.Register(
            "Cultivator",
            () => StorageRadius,
            Logger.LogWarning,
            Logger.LogError);

        Logger.LogInfo(
            $"{PluginName} {PluginVersion} loaded; Cultivator planting uses nearby owned storage " +
            $"({StorageRadius:0.#}m radius).");
    }

    /// <summary>
    /// Disposing ends the registration; the null-conditional call covers a destroy that happens
    /// before Awake has registered.
    /// </summary>
    private void OnDestroy() => _placementStorage?.Dispose();
}
