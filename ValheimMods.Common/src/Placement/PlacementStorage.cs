/*
 * Lets registered placement tools draw materials from nearby containers owned by the local client.
 * The first Register installs every Harmony patch class in this namespace and checks that each
 * prefix, postfix and finalizer was applied. Disposing the last client removes those patches
 * again. The patches open a PlacementStorageContext scope, which takes a snapshot of the in-range
 * containers through PlacementStorageRegistry. The scope reserves the containers a resource plan
 * uses until End or Reset releases them. The client lookup, the current scope and the registry
 * cache are static state shared by every registered tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimMods.Common.Placement
{
    /// <summary>
    /// Shared range, lookup, cache, and accounting rules for client workflows that consume
    /// placement resources from eligible storage containers.
    /// </summary>
    public sealed class PlacementStorage : IDisposable
    {
        /// <summary>
        /// Harmony owner ID used both to install the patches and to filter patch info when checking
        /// them, so it must be unique to this shared code.
        /// </summary>
        const string HarmonyOwner = "jalrivia.valheim.sharedplacementstorage";
        /// <summary>
        /// Registered clients, keyed by tool prefab name with ordinal comparison; an empty
        /// dictionary means no patches are installed.
        /// </summary>
        static readonly Dictionary<string, PlacementStorage> _clients = new Dictionary<string, PlacementStorage>(StringComparer.Ordinal);
        static Harmony _harmony;
        internal static PlacementStorageRegistry Registry { get; } = new PlacementStorageRegistry();

        readonly string _toolPrefab;
        readonly Func<float> _radius;
        readonly Action<string> _warning;
        readonly Action<string> _error;

        PlacementStorage(string toolPrefab, Func<float> radius, Action<string> warning, Action<string> error)
        {
            _toolPrefab = toolPrefab;
            _radius = radius;
            _warning = warning;
            _error = error;
        }

        /// <summary>
        /// Exact ordinal match on the prefab name, so a name with different casing is not treated
        /// as the cultivator.
        /// </summary>
        internal bool IsCultivator { get { return _toolPrefab == "Cultivator"; } }
        /// <summary>
        /// Reads the callback on every access and passes the value through StorageRange.Clamp, so a
        /// configuration change takes effect at the next scope.
        /// </summary>
        internal float Radius { get { return StorageRange.Clamp(_radius()); } }

        /// <summary>
        /// Each prefab name can have only one client. The first successful registration installs
        /// and checks the patches; later ones only add to the dictionary. The returned object must
        /// be disposed to unregister.
        /// </summary>
        public static PlacementStorage Register(string toolPrefab, Func<float> radius, Action<string> warning, Action<string> error)
        {
            if (string.IsNullOrWhiteSpace(toolPrefab)) throw new ArgumentException("A placement tool prefab name is required.", "toolPrefab");
            if (radius == null || warning == null || error == null) throw new ArgumentNullException("radius", "Placement-storage callbacks must not be null.");
            if (_clients.ContainsKey(toolPrefab)) throw new InvalidOperationException("A placement-storage client is already registered for " + toolPrefab + ".");
            if (_clients.Count == 0)
            {
                // Refuses to install when the other owner ID checked below already patches
                // Inventory.CountItems(string, int, bool), so the two patch sets never run
                // together.
                var older = Harmony.GetPatchInfo(AccessTools.Method(typeof(Inventory), "CountItems", new[] { typeof(string), typeof(int), typeof(bool) }));
                if (older != null && older.Owners.Contains("jalrivia.valheim.buildfromstorage"))
                    throw new InvalidOperationException("An older BuildFromStorage is installed. Update BuildFromStorage and all ValheimMods.Common.dll copies before enabling FarmFromStorage.");
                var harmony = new Harmony(HarmonyOwner);
                try
                {
                    // Patch classes are found by reflection: any type in this namespace marked
                    // with HarmonyPatch directly, not through inheritance.
                    var patchTypes = typeof(PlacementStorage).Assembly.GetTypes()
                        .Where(type => type.Namespace == typeof(PlacementStorage).Namespace && type.IsDefined(typeof(HarmonyPatch), false)).ToArray();
                    foreach (var patchType in patchTypes) harmony.CreateClassProcessor(patchType).Patch();
                    // Every static non-public method with a prefix, postfix or finalizer attribute
                    // must appear among this owner's applied patches; a missing one throws rather
                    // than leaving a partial set active.
                    var expectedMethods = patchTypes.SelectMany(type => type.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
                        .Where(method => method.IsDefined(typeof(HarmonyPrefix), false) || method.IsDefined(typeof(HarmonyPostfix), false) || method.IsDefined(typeof(HarmonyFinalizer), false));
                    var patchedMethods = harmony.GetPatchedMethods().Select(Harmony.GetPatchInfo)
                        .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers)).Where(patch => patch.owner == HarmonyOwner)
                        .Select(patch => patch.PatchMethod).ToHashSet();
                    foreach (var method in expectedMethods)
                        if (!patchedMethods.Contains(method)) throw new InvalidOperationException("Shared placement patch was not registered: " + method.DeclaringType.Name + "." + method.Name + ".");
                    Registry.Initialize();
                    _harmony = harmony;
                }
                catch
                {
                    // On any failure, the patches applied so far are removed and the registry is
                    // cleared. This leaves _harmony null and no clients, so a later Register
                    // starts over.
                    harmony.UnpatchSelf();
                    Registry.Clear();
                    throw;
                }
            }
            var client = new PlacementStorage(toolPrefab, radius, warning, error);
            _clients.Add(toolPrefab, client);
            return client;
        }

        public void Dispose()
        {
            PlacementStorage registered;
            // Only the instance stored under its prefab name unregisters; a second Dispose, or a
            // stale instance, returns without effect.
            if (!_clients.TryGetValue(_toolPrefab, out registered) || !ReferenceEquals(registered, this)) return;
            // Releases the reservations held by this tool's active scope before its client is
            // removed.
            if (PlacementStorageContext.Current?.Client == this) PlacementStorageContext.Reset();
            _clients.Remove(_toolPrefab);
            // The last client to leave resets any remaining scope, empties the registry and
            // unpatches, undoing the install done by the first Register.
            if (_clients.Count == 0)
            {
                PlacementStorageContext.Reset();
                Registry.Clear();
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }

        internal static bool TryGetClient(Player player, out PlacementStorage client)
        {
            client = null;
            // Only the local player is served; other players never get a client.
            if (player == null || player != Player.m_localPlayer) return false;
            // The tool is identified by the drop prefab name of the right-hand item, which must
            // match a registered prefab name exactly.
            var tool = player.GetRightItem()?.m_dropPrefab;
            return tool != null && _clients.TryGetValue(tool.name, out client);
        }

        internal void LogWarning(string message) { _warning(message); }
        internal void LogError(string message) { _error(message); }
    }

    /// <summary>
    /// Temporary reservations prevent overlapping selected containers from being double-booked.
    /// </summary>
    internal static class PlacementStorageContext
    {
        /// <summary>
        /// The single active scope; a new owning scope stacks over it and restores it, as Previous,
        /// when ended.
        /// </summary>
        static Scope _current;

        internal static Scope Current { get { return _current; } }

        /// <summary>
        /// Returns null, and so nothing to end, in three cases: the held tool has no client,
        /// placement cost is disabled, or this player already has an open scope. In the last case a
        /// nested placement reuses the outer scope and its reservations.
        /// </summary>
        internal static ScopeToken BeginPlacement(Player player)
        {
            PlacementStorage client;
            if (!PlacementStorage.TryGetClient(player, out client) || player.PlacementCostDisabled) return null;
            if (_current != null && ReferenceEquals(_current.Player, player)) return null;
            var previous = _current;
            _current = new Scope(player, client);
            return new ScopeToken(_current, previous, requirementCheck: false, ownsScope: true);
        }

        /// <summary>
        /// A check inside an open scope for the same player only raises RequirementCheckDepth and
        /// gets a non-owning token; otherwise a fresh scope is opened at depth 1. For example, one
        /// check inside a placement scope gives depth 1, and ending the check returns it to 0
        /// without releasing anything.
        /// </summary>
        internal static ScopeToken BeginRequirements(Player player)
        {
            PlacementStorage client;
            if (!PlacementStorage.TryGetClient(player, out client) || player.PlacementCostDisabled) return null;
            if (_current != null && ReferenceEquals(_current.Player, player))
            {
                _current.RequirementCheckDepth++;
                return new ScopeToken(_current, null, requirementCheck: true, ownsScope: false);
            }
            var previous = _current;
            _current = new Scope(player, client);
            _current.RequirementCheckDepth++;
            return new ScopeToken(_current, previous, requirementCheck: true, ownsScope: true);
        }

        /// <summary>
        /// Accepts null so callers can pass whatever Begin returned. Tokens must be ended in
        /// reverse order of creation, because an owning token restores the scope it replaced
        /// whatever is current at that moment.
        /// </summary>
        internal static void End(ScopeToken token)
        {
            if (token == null) return;
            if (token.RequirementCheck) token.Scope.RequirementCheckDepth--;
            if (token.OwnsScope)
            {
                token.Scope.Release();
                _current = token.Previous;
            }
        }

        internal sealed class ScopeToken
        {
            internal ScopeToken(Scope scope, Scope previous, bool requirementCheck, bool ownsScope)
            {
                Scope = scope;
                Previous = previous;
                RequirementCheck = requirementCheck;
                OwnsScope = ownsScope;
            }
            internal Scope Scope { get; }
            internal Scope Previous { get; }
            internal bool RequirementCheck { get; }
            internal bool OwnsScope { get; }
        }

        /// <summary>
        /// Drops the current scope without restoring any previous one.
        /// </summary>
        internal static void Reset()
        {
            _current?.Release();
            _current = null;
        }

        internal sealed class Scope
        {
            /// <summary>
            /// Captured once so range checks inside a scope stay the same even if the configured
            /// radius changes.
            /// </summary>
            readonly float _radius;
            /// <summary>
            /// The set answers membership checks quickly, while the list keeps the containers this
            /// scope marked in use so Release can clear them.
            /// </summary>
            readonly HashSet<Container> _reservedSet = new HashSet<Container>();
            readonly List<Container> _reserved = new List<Container>();

            internal Scope(Player player, PlacementStorage client)
            {
                Player = player;
                Client = client;
                _radius = client.Radius;
                // Containers is the registry's sorted, possibly cached list, taken when the scope
                // opens.
                Containers = PlacementStorage.Registry.Find(player, _radius);
            }

            internal Player Player { get; }
            internal PlacementStorage Client { get; }
            internal List<Container> Containers { get; }
            internal PlacementResourcePlan Plan { get; private set; }
            internal bool SuppressCountAugmentation { get; set; }
            internal int RequirementCheckDepth { get; set; }

            /// <summary>
            /// Containers this scope has already reserved still count as accessible, even though
            /// they are marked in use.
            /// </summary>
            internal bool IsAccessible(Container container) { return PlacementStorage.Registry.IsAccessible(container, Player, _radius, _reservedSet.Contains(container)); }
            /// <summary>
            /// All-or-nothing: nothing is marked in use unless the plan validates and every
            /// container it names is accessible. A container listed twice, or already held, is
            /// reserved once. The accepted plan becomes Plan, which ConsumeStorage uses.
            /// </summary>
            internal bool TryReserve(PlacementResourcePlan plan)
            {
                if (!plan.ValidateStorage(this)) return false;
                foreach (var container in plan.StorageContainers) if (!IsAccessible(container)) return false;
                foreach (var container in plan.StorageContainers)
                    if (_reservedSet.Add(container)) { _reserved.Add(container); container.m_inUse = true; }
                Plan = plan;
                return true;
            }
            internal void ConsumeStorage() { Plan?.ConsumeStorage(this); }

            internal void Release()
            {
                // Only containers this scope marked are cleared, and destroyed ones are skipped by
                // the null check.
                foreach (var container in _reserved) if (container != null) container.m_inUse = false;
                _reserved.Clear();
                _reservedSet.Clear();
            }
        }

    }

    internal sealed class PlacementStorageRegistry
    {
        readonly ContainerRegistry _registry = new ContainerRegistry();
        /// <summary>
        /// Cache of the last Find result and the inputs it was computed for.
        /// </summary>
        List<Container> _cached; Player _player; Vector3 _position; float _radius; int _frame = -1;

        internal void Initialize()
        {
            Clear();
            _registry.Initialize();
        }
        /// <summary>
        /// Adding or removing a container invalidates the cache, so the next Find rebuilds it.
        /// </summary>
        internal void Add(Container container) { _registry.Add(container); Invalidate(); }
        internal void Remove(Container container) { _registry.Remove(container); Invalidate(); }
        internal void Clear()
        {
            _registry.Clear();
            // Also drops the cached list, so Find never returns containers from before a Clear.
            _cached = null; _player = null; _frame = -1;
        }

        internal bool IsAccessible(Container container, Player player, float radius, bool allowReserved)
        {
            // The local client must own the container before the shared range and reservation
            // rules are applied.
            return container != null && container.IsOwner() && ContainerRegistry.IsAccessible(container, player, radius, allowReserved);
        }

        internal List<Container> Find(Player player, float radius)
        {
            radius = StorageRange.Clamp(radius);
            // The cached list is reused only within the same frame, for the same player, position
            // and clamped radius. Callers get the same list instance, so they must not modify it.
            if (_cached != null && _frame == Time.frameCount && _player == player && _position == player.transform.position && _radius == radius) return _cached;
            var result = new List<Container>();
            _registry.PruneDestroyed(null);
            foreach (var container in _registry.Containers)
            {
                // Containers already reserved are left out here, because allowReserved is false.
                if (!IsAccessible(container, player, radius, false)) continue;
                // Load persisted items before the container's contents are counted.
                container.Load();
                result.Add(container);
            }
            var position = player.transform.position;
            // Nearest first by squared distance, with ties broken by instance ID so the order is
            // stable. For example, two chests each 3 units away both compare as 9, and the one
            // with the lower instance ID comes first.
            result.Sort((left, right) => {
                var distance = (left.transform.position - position).sqrMagnitude.CompareTo((right.transform.position - position).sqrMagnitude);
                return distance == 0 ? left.GetInstanceID().CompareTo(right.GetInstanceID()) : distance;
            });
            _cached = result; _player = player; _position = position; _radius = radius; _frame = Time.frameCount;
            return result;
        }
        /// <summary>
        /// Setting the frame to -1 fails the frame check in Find, because Time.frameCount is never
        /// negative.
        /// </summary>
        void Invalidate() { _frame = -1; }
    }
}
