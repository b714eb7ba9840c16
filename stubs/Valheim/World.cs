/*
 * Stand-in for the game's containers, network views, world keys, input, cursor, menu, popups,
 * messages and localization: plain versions of what the plug-ins call and patch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour
{
    public ZNetView m_nview = null!;
    public Inventory m_inventory = null!;
    public bool m_inUse;
    public Vagon? m_wagon;
    public bool m_checkGuardStone;
    public bool m_privateChest;
    public long m_creator;

    public void Awake()
    {
        m_nview = new ZNetView();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public bool IsOwner() => m_nview.IsOwner();
    public bool CheckAccess(long playerID) => !m_privateChest || playerID == m_creator;
    public void Load() { }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    /// <summary>Hold does nothing; a press opens the container in the inventory screen.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public void OnDestroyed() => Destroy(gameObject);
}

public class ZNetView
{
    private readonly ZDO m_zdo = new();
    public bool m_owner = true;

    public bool IsValid() => true;
    public bool IsOwner() => m_owner;
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new();

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_inUse = "InUse".GetHashCode();
}

public class Vagon : MonoBehaviour
{
    public bool m_inUse;
    public bool InUse() => m_inUse;
}

public static class PrivateArea
{
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public enum GlobalKeys { NoCraftCost, NoBuildCost, NoWorkbench, PlayerDamage, WorldLevel }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance = null!;
    private readonly HashSet<GlobalKeys> m_globalKeys = new();

    public void Awake() => instance = this;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    public void SetGlobalKey(GlobalKeys key, bool on)
    {
        if (on) m_globalKeys.Add(key);
        else m_globalKeys.Remove(key);
    }
}

public static class Game
{
    public static int m_worldLevel;
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    /// <summary>Every message shown to a player, for the host and tests to read back.</summary>
    public static readonly List<string> Shown = new();
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance = null!;

    public void Awake() => instance = this;

    public void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.visible = false;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool visible { get; set; }
    public static void Show() => visible = true;
}

public class Menu : MonoBehaviour
{
    public static Menu instance = null!;
    private bool m_visible;

    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Escape opens the game menu, or closes it when it is open.</summary>
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}

public static class UnifiedPopup
{
    public static bool IsVisible() => false;
}

/// <summary>Keys and buttons are named as KeyCode names or the game's button names.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, int> s_pressed = new();
    private static readonly HashSet<string> s_held = new();

    /// <summary>The key or button goes down in the next frame.</summary>
    public static void Press(string name) => s_pressed[name] = Time.frameCount + 1;

    public static void Hold(string name, bool on)
    {
        if (on) s_held.Add(name);
        else s_held.Remove(name);
    }

    public static bool GetButtonDown(string name) => s_pressed.TryGetValue(name, out int frame) && frame == Time.frameCount;
    public static bool GetButton(string name) => s_held.Contains(name) || GetButtonDown(name);
    public static bool GetKeyDown(KeyCode key) => GetButtonDown(key.ToString());
    public static bool GetKey(KeyCode key) => GetButton(key.ToString());
}

public class Localization
{
    public static Localization instance = null!;

    /// <summary>Words are shown as their tokens: "$item_wood" stays "$item_wood".</summary>
    public string Localize(string text) => text;
}
