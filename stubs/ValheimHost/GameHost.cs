/*
 * Stand-in game program: it builds a small world (the local player at the origin, the inventory
 * screen, HUD, zone system, camera, menu and localization), loads every plug-in in its folder
 * through the stand-in chain loader, and turns each typed command into the game's own calls. A
 * frame runs what the game runs once a frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using ValheimMods.Common;
using ValheimMods.Common.InputSelection;

namespace ValheimHost
{
    public sealed class GameHost : IDisposable
    {
        private readonly List<GameObject> _objects = new();
        private readonly List<InputPickerRegistration> _pickers = new();
        private bool _placeTyped;
        private string _preferences = "|";

        public Player Player { get; private set; } = null!;
        public Dictionary<string, ItemDrop> Items { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, CraftingStation> Stations { get; } = new();
        public List<Recipe> Recipes { get; } = new();
        public Dictionary<string, Piece> Pieces { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Container> Chests { get; } = new();
        public InputTypeSession Session { get; } = new();
        public string Preferences => _preferences;

        public void Start()
        {
            // The config folder is placed under the current working directory here, while BepInEx
            // sets this path itself, under its own root folder.
            Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Localization.instance = new Localization();
            GameObject main = New("_GameMain");
            main.AddComponent<ZoneSystem>();
            main.AddComponent<InventoryGui>();
            main.AddComponent<Hud>();
            main.AddComponent<GameCamera>();
            main.AddComponent<Menu>();
            GameObject body = New("Player");
            Player = body.AddComponent<Player>();
            body.AddComponent<PlayerController>();
            Player.m_localPlayer = Player;
            List<Assembly> assemblies = new();
            // Every DLL beside the host is tried as a plug-in assembly, and one that fails to load
            // is skipped silently; BepInEx instead searches its own plugins folder for plug-ins.
            foreach (string path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try { assemblies.Add(Assembly.LoadFrom(path)); }
                catch (Exception) { }
            }
            Chainloader.Load(assemblies);
        }

        /// <summary>Runs one frame as the game does.</summary>
        public void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                // Time moves on only when the host steps it here, once for each frame run, while
                // Unity advances Time itself before every frame.
                Time.Step();
                GUI.Drawn.Clear();
                bool allowed = Player.TakeInput();
                Player.GetComponent<PlayerController>().TakeInput();
                if (_placeTyped && !allowed) Console.WriteLine("input denied: the placement was refused");
                Player.UpdatePlacement(allowed, Time.deltaTime);
                _placeTyped = false;
                GameCamera.instance.UpdateMouseCapture();
                Menu.instance.Update();
                InventoryGui.instance.UpdateCrafting(Player);
                foreach (InputPickerRegistration picker in _pickers) picker.Update();
                foreach (InputPickerRegistration picker in _pickers) picker.Draw();
            }
        }

        public void Execute(string line)
        {
            string text = line.Split('#')[0].Trim();
            if (text.Length == 0) return;
            Console.WriteLine("> " + text);
            string[] a = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try { Run(a); }
            catch (Exception e)
            {
                // As the game logs an exception in a frame and goes on, so does the host.
                Console.WriteLine($"error: {e.GetType().Name}: {e.Message}");
            }
        }

        private void Run(string[] a)
        {
            InventoryGui gui = InventoryGui.instance;
            switch (a[0])
            {
                case "item": Item(a[1]).m_itemData.m_shared.m_maxQuality = a.Length > 2 ? int.Parse(a[2]) : 1; break;
                case "station": Stations[a[1]] = New(a[1]).AddComponent<CraftingStation>(); Stations[a[1]].m_name = a[1]; break;
                case "recipe":
                    Recipes.Add(new Recipe { m_item = Item(a[1]), m_craftingStation = Stations[a[2]], m_resources = Requirements(a[3]), m_requireOnlyOneIngredient = a.Length > 4 && a[4] == "oneof" });
                    break;
                case "piece":
                    Piece piece = New(a[1]).AddComponent<Piece>();
                    piece.m_resources = Requirements(a[3]);
                    Pieces[a[1]] = piece;
                    Item(a[2]).m_itemData.m_shared.m_buildPieces.Add(piece);
                    break;
                case "carry": Player.GetInventory().AddItem(Stack(a[1], int.Parse(a[2]), a.Length > 3 ? int.Parse(a[3]) : 1)); break;
                case "chest": Chest(a); break;
                case "destroy": Chests[a[1]].OnDestroyed(); Chests.Remove(a[1]); break;
                case "open": Console.WriteLine($"interact: {Chests[a[1]].Interact(Player, false, false)}, open: {gui.m_currentContainer?.name ?? "none"}"); break;
                case "close": gui.Hide(); break;
                case "at": Player.m_currentStation = Stations[a[1]]; gui.Show(null); break;
                case "leave": Player.m_currentStation = null; gui.Hide(); break;
                case "recipes":
                    foreach (Recipe recipe in Recipes.Where(r => r.m_craftingStation!.m_name == Player.GetCurrentCraftingStation()?.m_name))
                        Console.WriteLine($"{recipe.m_item.name}: {(Player.HaveRequirements(recipe, false, 1) ? "can craft" : "missing requirements")}");
                    break;
                case "select":
                    gui.m_selectedRecipe.Recipe = Recipes.First(r => r.m_item.name.Equals(a[1], StringComparison.OrdinalIgnoreCase));
                    gui.SetupRequirementList(Player);
                    PrintRows(gui.m_recipeRequirementList);
                    break;
                case "craft": gui.m_multiCraftAmount = a.Length > 1 ? int.Parse(a[1]) : 1; gui.OnCraftPressed(); break;
                case "cancel": gui.OnCraftCancelPressed(); break;
                case "frame": Frame(a.Length > 1 ? int.Parse(a[1]) : 1); break;
                case "equip": Player.m_rightItem = Stack(a[1], 1, 1); break;
                case "build":
                    Hud.instance.m_buildUi.SetActive(true);
                    Player.m_buildPiece = Pieces[a[1]];
                    Hud.instance.UpdateBuild(Player, false);
                    Hud.instance.SetupPieceInfo(Player.m_buildPiece);
                    PrintRows(Hud.instance.m_requirementItems);
                    break;
                case "buildmenu": Hud.instance.m_buildUi.SetActive(a[1] == "on"); Hud.instance.UpdateBuild(Player, false); break;
                case "place":
                    int placed = Player.m_placedPieces.Count;
                    ZInput.Press("Attack");
                    _placeTyped = true;
                    Frame();
                    Console.WriteLine(Player.m_placedPieces.Count > placed ? $"placed {Player.m_buildPiece?.name}" : "nothing placed");
                    break;
                case "inv": Inventories(); break;
                case "config":
                    BaseUnityPlugin plugin = Chainloader.Plugins.First(p => p.GetType().GetCustomAttribute<BepInPlugin>()!.Name == a[1]);
                    plugin.Config["Storage", "Storage radius"].BoxedValue = float.Parse(a[2], CultureInfo.InvariantCulture);
                    Console.WriteLine($"{a[1]} storage radius = {plugin.Config["Storage", "Storage radius"].BoxedValue}");
                    break;
                case "nocost": Player.m_noPlacementCost = a[1] == "on"; break;
                case "globalkey": ZoneSystem.instance.SetGlobalKey(Enum.Parse<GlobalKeys>(a[1]), a[2] == "on"); break;
                case "picker": Picker(Enum.Parse<KeyCode>(a[1]), a.Length > 2 && a[2] == "controls"); break;
                case "press": ZInput.Press(a[1]); break;
                case "hold": ZInput.Hold(a[1], a[2] == "on"); break;
                case "click":
                    bool numbered = a.Length > 2 && int.TryParse(a[^1], out int nth);
                    GUI.Click(string.Join(' ', a[1..(numbered ? ^1 : ^0)]), numbered ? int.Parse(a[^1]) : 1);
                    break;
                case "draw": Frame(); GUI.Drawn.ForEach(call => Console.WriteLine("  " + call)); break;
                case "insert": Console.WriteLine("insert: " + (Insert() ?? "nothing")); break;
                case "unload": Unload(); break;
                case "help":
                    Console.WriteLine("item station recipe piece carry chest destroy open close at leave recipes select craft cancel frame equip build buildmenu place inv config nocost globalkey picker press hold click draw insert unload help");
                    break;
                default: Console.WriteLine($"unknown command: {a[0]} (try help)"); break;
            }
        }

        /// <summary>What a held use would insert now, with the saved preferences.</summary>
        public string? Insert() =>
            Session.Resolve(InputPreferences.Parse(_preferences), Snapshot(Player)?.Items.Where(i => i.IsAvailable).Select(i => i.Item.name) ?? Enumerable.Empty<string>());

        public void Unload()
        {
            _pickers.ForEach(picker => picker.Dispose());
            _pickers.Clear();
            // Plug-ins are unloaded when input ends, while BepInEx keeps loaded plug-ins until the
            // game exits.
            Chainloader.Unload();
        }

        public void Dispose()
        {
            Unload();
            _objects.ForEach(UnityEngine.Object.Destroy);
            Player.m_localPlayer = null;
        }

        public ItemDrop Item(string prefab)
        {
            if (!Items.TryGetValue(prefab, out ItemDrop? drop))
            {
                drop = New(prefab).AddComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
                drop.m_itemData.m_dropPrefab = drop.gameObject;
                Items[prefab] = drop;
            }
            return drop;
        }

        private ItemDrop.ItemData Stack(string prefab, int count, int quality)
        {
            ItemDrop drop = Item(prefab);
            return new ItemDrop.ItemData { m_shared = drop.m_itemData.m_shared, m_stack = count, m_quality = quality, m_dropPrefab = drop.gameObject };
        }

        private Piece.Requirement[] Requirements(string list) =>
            list.Split(',').Select(entry => entry.Split(':')).Select(p => new Piece.Requirement { m_resItem = Item(p[0]), m_amount = int.Parse(p[1]) }).ToArray();

        private void Chest(string[] a)
        {
            GameObject go = New("chest " + a[1]);
            go.transform.position = new Vector3(float.Parse(a[2], CultureInfo.InvariantCulture), 0, 0);
            Container chest = go.AddComponent<Container>();
            int first = 3;
            if (a.Length > 3 && a[3] == "other")
            {
                chest.m_nview.m_owner = false;
                first = 4;
            }
            foreach (string[] p in a.Skip(first).Select(entry => entry.Split(':')))
                chest.GetInventory().AddItem(Stack(p[0], int.Parse(p[1]), p.Length > 2 ? int.Parse(p[2]) : 1));
            Chests[a[1]] = chest;
        }

        private void Picker(KeyCode key, bool withControls)
        {
            InputPickerControls? controls = !withControls ? null : new InputPickerControls(
                () => true,
                () => InputPreferences.Parse(_preferences),
                saved => { _preferences = saved.Serialize(); Console.WriteLine("saved preferences: " + _preferences); },
                () => Session.Selected,
                name => { Session.Select(name); Console.WriteLine("selected: " + (name ?? "automatic")); },
                (player, allowed) => Session.Observe(player.GetCurrentCraftingStation(), allowed && ZInput.GetButton("Use"), allowed && ZInput.GetButtonDown("Use"), false),
                () => $"{key}: choose input",
                () => Session.HeldType,
                () => Session.IsStopped);
            _pickers.Add(InputPickerPreview.Register(() => true, () => key, Snapshot, controls));
        }

        /// <summary>The current station's view: each item type, carried and in storage within range.</summary>
        private InputPreviewSnapshot? Snapshot(Player player)
        {
            CraftingStation? station = player.GetCurrentCraftingStation();
            if (station == null) return null;
            List<Container> inRange = Chests.Values.Where(c => ContainerRegistry.IsAccessible(c, player, StorageRange.DefaultRadius)).ToList();
            return new InputPreviewSnapshot(station, station.m_name, Items.Values.Select(drop => new InputPreviewItem(drop,
                InputPreviewItem.Count(player.GetInventory(), drop.name),
                inRange.Sum(c => InputPreviewItem.Count(c.GetInventory(), drop.name)))).ToList());
        }

        private void PrintRows(GameObject[] rows)
        {
            foreach (GameObject row in rows.Where(r => r.activeSelf))
            {
                Transform amount = row.transform.Find("res_amount")!;
                IEnumerable<string> labels = Enumerable.Range(0, row.transform.childCount).Select(row.transform.GetChild)
                    .Where(t => t.name != "res_name" && t.name != "res_amount").Select(t => $"[{t.GetComponent<TMP_Text>().text}]");
                string raised = ((RectTransform)amount).anchoredPosition.y > -20 ? "(amount raised)" : "";
                string shortOf = amount.GetComponent<TMP_Text>().color.Equals(Color.red) ? "(short)" : "";
                Console.WriteLine("  " + string.Join(" ", new[] { row.transform.Find("res_name")!.GetComponent<TMP_Text>().text, amount.GetComponent<TMP_Text>().text }
                    .Concat(labels).Append(raised).Append(shortOf).Where(part => part.Length > 0)));
            }
        }

        private void Inventories()
        {
            Console.WriteLine("player: " + Contents(Player.GetInventory()));
            foreach (KeyValuePair<string, Container> chest in Chests)
                Console.WriteLine($"chest {chest.Key} ({chest.Value.transform.position.x}m, {(chest.Value.IsOwner() ? "owned" : "other")}{(chest.Value.IsInUse() ? ", in use" : "")}): {Contents(chest.Value.GetInventory())}");
        }

        private static string Contents(Inventory inventory) =>
            string.Join(", ", inventory.GetAllItems().Select(i => $"{i.m_dropPrefab?.name ?? i.m_shared.m_name} x{i.m_stack}" + (i.m_quality != 1 ? $" q{i.m_quality}" : "")));

        private GameObject New(string name)
        {
            GameObject go = new(name);
            _objects.Add(go);
            return go;
        }
    }
}
