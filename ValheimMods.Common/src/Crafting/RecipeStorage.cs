/*
 * Lets at most two client mods, one for food stations and one for all others, share one set of
 * Harmony patches that make crafting count items in nearby storage. Register checks the callbacks,
 * then on the first registration applies and verifies the patches before recording the client.
 * Dispose removes the client and unpatches once the last one is gone. While a storage craft is
 * pending, _active points at the client that started it, and radius lookups and logging go to that
 * client first. Supports, StartCraft, FinishCraft and RadiusFor are internal entry points that
 * read this shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ValheimMods.Common.Crafting
{
    /// <summary>
    /// Shared storage-aware Valheim crafting support for sibling mods.
    /// </summary>
    public sealed class RecipeStorage : IDisposable
    {
        const string HarmonyOwner = "example.valheim.sharedrecipestorage";
        /// <summary>
        /// Keyed by the food flag, so there is one slot for food stations and one for all other
        /// stations.
        /// </summary>
        static readonly Dictionary<bool, RecipeStorage> _clients =
            new Dictionary<bool, RecipeStorage>();

        /// <summary>
        /// Set only after every patch has been verified, and cleared when the last client is
        /// disposed.
        /// </summary>
        static Harmony _harmony;
        /// <summary>
        /// Client whose coroutine is running a storage craft; null when no craft is pending.
        /// </summary>
        static RecipeStorage _active;

        readonly Action<IEnumerator> _startCoroutine;
        readonly Action _stopCoroutines;
        readonly Action<string> _warning;
        readonly Action<string> _error;
        readonly Func<bool> _enabled;
        readonly Func<float> _radius;
        readonly bool _food;

        RecipeStorage(bool food, Action<IEnumerator> startCoroutine, Action stopCoroutines,
            Action<string> warning, Action<string> error, Func<bool> enabled,
            Func<float> radius)
        {
            _food = food;
            _startCoroutine = startCoroutine;
            _stopCoroutines = stopCoroutines;
            _warning = warning;
            _error = error;
            _enabled = enabled;
            _radius = radius;
        }

        /// <summary>
        /// Calls the client's radius callback on each read, falls back to the default when no
        /// callback was given, then clamps the value.
        /// </summary>
        float Radius { get { return StorageRange.Clamp(_radius?.Invoke() ?? StorageRange.DefaultRadius); } }

        /// <summary>Registers recipe-storage support for magic or food crafting.</summary>
        public static RecipeStorage Register(
            bool food,
            Action<IEnumerator> startCoroutine,
            Action stopCoroutines,
            Action<string> warning,
            Action<string> error,
            Func<bool> enabled,
            Func<float> radius = null)
        {
            // Only the radius callback may be null; the exception names startCoroutine whichever
            // argument was missing.
            if (startCoroutine == null || stopCoroutines == null || warning == null
                || error == null || enabled == null)
                throw new ArgumentNullException(nameof(startCoroutine),
                    "Recipe-storage callbacks must not be null.");
            // A second registration for the same category throws instead of replacing the existing
            // client.
            if (_clients.ContainsKey(food))
                throw new InvalidOperationException(
                    "A recipe-storage client is already registered for this station category.");

            // Only the first registration patches; later clients reuse the existing Harmony
            // instance.
            if (_clients.Count == 0)
            {
                // Patch only this namespace's patch classes instead of
                // letting Harmony scan every assembly.
                var harmony = new Harmony(HarmonyOwner);
                try
                {
                    // Patch classes are found by namespace and by a HarmonyPatch attribute on the
                    // class itself.
                    var patchTypes = typeof(RecipeStorage).Assembly.GetTypes()
                        .Where(type => type.Namespace == typeof(RecipeStorage).Namespace
                            && type.IsDefined(typeof(HarmonyPatch), false))
                        .ToArray();
                    foreach (var type in patchTypes) harmony.CreateClassProcessor(type).Patch();

                    // Every non-public static method marked as prefix, postfix or finalizer must
                    // appear among this owner's applied patches, otherwise Register throws and the
                    // catch below removes every patch instead of leaving some of them active.
                    var expectedPatches = patchTypes
                        .SelectMany(type => type.GetMethods(BindingFlags.NonPublic | BindingFlags.Static))
                        .Where(method => method.IsDefined(typeof(HarmonyPrefix), false)
                            || method.IsDefined(typeof(HarmonyPostfix), false)
                            || method.IsDefined(typeof(HarmonyFinalizer), false))
                        .ToArray();
                    var appliedPatches = harmony.GetPatchedMethods()
                        .Select(Harmony.GetPatchInfo)
                        .SelectMany(info => info.Prefixes.Concat(info.Postfixes)
                            .Concat(info.Finalizers))
                        .Where(patch => patch.owner == HarmonyOwner)
                        .Select(patch => patch.PatchMethod)
                        .ToHashSet();
                    foreach (var expected in expectedPatches)
                        if (!appliedPatches.Contains(expected))
                            throw new InvalidOperationException(
                                $"Shared recipe patch was not registered: {expected.DeclaringType.Name}.{expected.Name}.");

                    NearbyStorage.Initialize();
                    _harmony = harmony;
                }
                catch
                {
                    // Undoes whatever was applied and rethrows; _harmony stays null and _clients
                    // stays empty, so a later Register starts again from scratch.
                    harmony.UnpatchSelf();
                    NearbyStorage.Clear();
                    throw;
                }
            }

            var client = new RecipeStorage(food, startCoroutine, stopCoroutines, warning, error,
                enabled, radius);
            _clients.Add(food, client);
            return client;
        }

        /// <summary>True for food cooking, preparation and alchemy stations.</summary>
        public static bool IsFoodStation(CraftingStation station)
        {
            // The kind of station is decided by its name token; a null station counts as non-food.
            return station != null && (station.m_name == "$piece_cauldron"
                || station.m_name == "$piece_preptable"
                || station.m_name == "$piece_meadcauldron");
        }

        /// <summary>Unregisters this client and unpatches once no client remains.</summary>
        public void Dispose()
        {
            // Disposing twice, or disposing an instance that is no longer registered, does
            // nothing.
            if (!_clients.TryGetValue(_food, out var registered) || registered != this) return;
            // A craft still run by this client is cancelled and its coroutines stopped before the
            // client is removed.
            if (_active == this) { StorageCrafting.Cancel(); _stopCoroutines(); _active = null; }
            _clients.Remove(_food);
            // With the last client gone, shared crafting and storage state is cleared and all
            // patches are removed.
            if (_clients.Count == 0)
            {
                StorageCrafting.Clear();
                NearbyStorage.Clear();
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }

        internal static bool Supports(Player player, Recipe recipe)
        {
            var station = player.GetCurrentCraftingStation();
            // The recipe's station chooses the client, and the current station must be of the same
            // kind. For example, a cauldron recipe at a workbench looks up the food client, but
            // the workbench is non-food, so the result is false. With no current station, only a
            // non-food client can match.
            return _clients.TryGetValue(IsFoodStation(recipe.m_craftingStation), out var client)
                && client._enabled()
                && IsFoodStation(station) == client._food;
        }

        internal static void StartCraft(InventoryGui gui, Player player)
        {
            // The indexer throws if no client is registered for the recipe's category.
            _active = _clients[IsFoodStation(gui.m_craftRecipe.m_craftingStation)];
            // If starting the coroutine throws, or the craft is not left pending, _active is reset
            // so later lookups do not go to a finished craft.
            try { _active._startCoroutine(StorageCrafting.Craft(gui, player)); }
            finally { if (!StorageCrafting.IsPending) _active = null; }
        }

        internal static void FinishCraft() { _active = null; }

        internal static float RadiusFor(Player player)
        {
            // Order: the active client, then the client matching the current station's kind, then
            // the default when nobody is registered, and otherwise the largest radius among all
            // clients. For example, clients with radii 10 and 20 and no current station give 20.
            if (_active != null) return _active.Radius;
            var station = player?.GetCurrentCraftingStation();
            return station != null && _clients.TryGetValue(IsFoodStation(station), out var client)
                ? client.Radius
                : _clients.Count == 0 ? StorageRange.DefaultRadius
                : _clients.Values.Max(registered => registered.Radius);
        }

        internal static void LogWarning(string message) { Log(message, false); }
        internal static void LogError(string message) { Log(message, true); }

        static void Log(string message, bool error)
        {
            // Prefers the crafting client, otherwise the first registered one; with no client
            // registered, First throws.
            var client = _active ?? _clients.Values.First();
            (error ? client._error : client._warning)(message);
        }
    }
}
