/*
 * Sets up a BepInEx plugin that binds a storage-radius setting and registers a shared
 * RecipeStorage with callbacks for coroutines, logging and the radius. The radius is passed as a
 * delegate, so each read picks up the current config value. OnDestroy disposes that registration,
 * stops coroutines and clears the static instance and log only if they still belong to this
 * object.
 */
using System;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ValheimMods.Common;
using ValheimMods.Common.Crafting;

namespace CraftFromStorage;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInProcess("valheim.exe")]
public sealed class CraftFromStoragePlugin : BaseUnityPlugin
{
    public const string PluginName = "CraftFromStorage";
    public const string PluginAuthor = "Jalrivia";
    public const string PluginGuid = "jalrivia.valheim.craftfromstorage";
    public const string PluginVersion = "1.0.1";

    private const string StorageRadiusDescription =
        "How far, in meters, CraftFromStorage searches for storage around you (a sphere centred on your " +
        "character). Allowed range: 1 to 100.\n" +
        "Applies to recipes and upgrades at non-food crafting stations such as the Workbench, Forge, " +
        "Stonecutter, Artisan Table, Black Forge and Galdr Table.\n" +
        "Cauldron, Food Preparation Table and Mead Ketill recipes are handled by CookFromStorage and use " +
        "its own setting. Only storage you could normally open is used.";

    private static ConfigEntry<float>? StorageRadiusSetting;

    private RecipeStorage? recipeStorage;

    internal static CraftFromStoragePlugin? Instance { get; private set; }

    internal static ManualLogSource Log { get; private set; } = null!;

    /// <summary>
    /// Before Awake binds the setting this yields StorageRange.Clamp(20); the clamp runs on every
    /// read, not only at bind time.
    /// </summary>
    internal static float StorageRadius => StorageRange.Clamp(StorageRadiusSetting?.Value ?? StorageRange.DefaultRadius);

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        StorageRadiusSetting = Config.Bind(
            "Storage",
            "Storage radius",
            StorageRange.DefaultRadius,
            new ConfigDescription(StorageRadiusDescription, new AcceptableValueRange<float>(StorageRange.MinimumRadius, StorageRange.MaximumRadius)));

        try
        {
            // Log must already be assigned, since the warning and error callbacks read it whenever
            // RecipeStorage invokes them.
            recipeStorage = RecipeStorage.Register(
                food: false,
                startCoroutine: coroutine => StartCoroutine(coroutine),
                stopCoroutines: StopAllCoroutines,
                warning: message => Log.LogWarning(message),
                error: message => Log.LogError(message),
                enabled: () => true,
                radius: () => StorageRadius);
        }
        catch (Exception exception)
        {
            Log.LogError($"{PluginName}: shared recipe-storage initialization failed. {exception}");
            // Rethrowing lets the failure escape Awake after it is logged, so the loaded message
            // below is never written for a failed registration.
            throw;
        }

        Log.LogInfo($"{PluginName} {PluginVersion} loaded; non-food station crafting patches verified ({StorageRadius:0.#}m storage radius).");
    }

    private void OnDestroy()
    {
        recipeStorage?.Dispose();
        StopAllCoroutines();

        // Skips the reset when Instance already points at another plugin object, so that object's
        // statics are left as they are.
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
            Log = null!;
        }
    }
}
