/*
 * Runs one shared on-screen picker for every mod that registers. The first registration installs
 * four Harmony patches and creates the single instance; later ones only add providers. Only the
 * registry's driver registration runs Update and Draw, so the overlay is drawn once however many
 * mods call in. The patched input path calls FilterPlayerInput, which opens the picker on a
 * provider's key, denies player input while the session blocks it, and feeds each provider's
 * controls once per frame. While open, Update refreshes the snapshot and handles keys, Draw
 * renders the paged grid, and Close clears the shared state. When closed, a hint line summarizes
 * the current choice.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;

using System.Linq;
using UnityEngine;

namespace ValheimMods.Common.InputSelection;

public sealed class InputPickerPreview
{
    /// <summary>
    /// Harmony id for the patches; UnpatchSelf in Register and Unregister removes the patches made
    /// under this id.
    /// </summary>
    private const string HarmonyOwner = "examplemodder.valheim.inputpickerpreview";
    /// <summary>
    /// Eight cells per page, laid out in rows of up to four.
    /// </summary>
    private const int ItemsPerPage = 8, GridColumns = 4;

    /// <summary>
    /// Shared instance: null until the first successful Register, and null again after the last
    /// provider is unregistered.
    /// </summary>
    private static InputPickerPreview? _instance;
    private readonly Harmony _harmony;
    private readonly InputPickerProviderRegistry _providers = new();
    private readonly InputPreviewSession _session = new();
    /// <summary>
    /// _activeProvider owns the open picker. _hintProvider and _hintSnapshot feed the hint line and
    /// are refreshed on their own schedule, so they can belong to a different provider.
    /// </summary>
    private InputPickerProvider? _activeProvider, _hintProvider;
    private InputPreviewSnapshot? _current, _hintSnapshot;
    private Player? _player;
    private string? _selected;
    /// <summary>
    /// Unscaled-time deadlines that limit snapshot and hint refreshes to one every 0.25 seconds.
    /// </summary>
    private float _nextRefresh, _nextHintRefresh;
    /// <summary>
    /// Frame numbers that keep per-frame work from repeating within a frame; -1 marks that no frame
    /// has been recorded yet.
    /// </summary>
    private int _page, _lastOpenAttempt = -1, _lastObserveFrame = -1;
    /// <summary>
    /// Last allowed value computed by FilterPlayerInput; the hint is refreshed and drawn only while
    /// player input was allowed.
    /// </summary>
    private bool _hintAllowed;
    /// <summary>
    /// Built from GUI.skin on the first Draw and reused afterwards.
    /// </summary>
    private GUIStyle? _titleStyle, _itemStyle, _detailStyle, _helpStyle;
    private InputPickerPreview(Harmony harmony)
    {
        _harmony = harmony;
    }
    internal static bool BlocksInput => _instance?._session.BlocksInput == true;
    internal static bool IsOpen => _instance?._session.IsOpen == true;

    /// <summary>
    /// The provider constructor rejects null callbacks before anything is patched. If a patch
    /// throws, or the patched method count is not four, every patch under the id is removed and the
    /// exception propagates; _instance stays null, so a later call tries again.
    /// </summary>
    public static InputPickerRegistration Register(Func<bool> enabled, Func<KeyCode> key,
        Func<Player, InputPreviewSnapshot> snapshot, InputPickerControls? controls = null)
    {
        var provider = new InputPickerProvider(enabled, key, snapshot, controls);
        if (_instance == null)
        {
            var harmony = new Harmony(HarmonyOwner);
            try
            {
                harmony.CreateClassProcessor(typeof(PreviewPlayerInputPatch)).Patch();
                harmony.CreateClassProcessor(typeof(PreviewControllerInputPatch)).Patch();
                harmony.CreateClassProcessor(typeof(PreviewCursorPatch)).Patch();
                harmony.CreateClassProcessor(typeof(PreviewMenuPatch)).Patch();
                if (harmony.GetPatchedMethods().Count() != 4)
                    throw new InvalidOperationException("Not all four input picker preview patches were registered.");
            }
            catch
            {
                harmony.UnpatchSelf();
                throw;
            }
            _instance = new InputPickerPreview(harmony);
        }
        var registration = new InputPickerRegistration(_instance, provider);
        _instance._providers.Add(provider);
        return registration;
    }

    /// <summary>
    /// The registry picks one driver provider; Update and Draw return at once for every other
    /// registration.
    /// </summary>
    internal bool IsDriver(InputPickerRegistration registration) => ReferenceEquals(_providers.Driver, registration.Provider);

    internal void Update(InputPickerRegistration registration)
    {
        if (!IsDriver(registration)) return;
        // Closes when the active provider is switched off, the local player is gone, or the player
        // who opened the picker changed, died, is teleporting or is in a cutscene.
        if (_activeProvider?.Enabled() == false || Player.m_localPlayer == null ||
            _player != null && (_player != Player.m_localPlayer || _player.IsDead() || _player.IsTeleporting() || _player.InCutscene())) Close();
        // Keys are handled only when the session accepts input for this frame. Escape, the
        // provider's own key, B or the menu button close the picker. Otherwise Refresh runs
        // first, and navigation and Enter run only if the picker is still open, because
        // Refresh may close it.
        if (_session.CanProcessInput(Time.frameCount))
        {
            if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(_activeProvider!.Key()) || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyMenu")) Close();
            else
            {
                Refresh();
                if (_session.IsOpen)
                {
                    Navigate();
                    if (_activeProvider.Controls?.Enabled() == true &&
                        (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetButtonDown("JoyUse"))) ApplySelection();
                }
            }
        }
        // Runs every frame, open or not, passing whether any use, attack, back or Escape
        // control is still held; BlocksInput is read just after.
        _session.UpdateRelease(Time.frameCount, ControlsHeld());
        // The hint target is looked up again at most every 0.25 seconds, and only while
        // nothing blocks input.
        if (!_session.BlocksInput && _hintAllowed && Time.unscaledTime >= _nextHintRefresh)
        {
            _nextHintRefresh = Time.unscaledTime + .25f;
            _hintProvider = _providers.FindHintTarget(Player.m_localPlayer!, out _hintSnapshot);
        }
    }

    internal void Draw(InputPickerRegistration registration)
    {
        if (!IsDriver(registration)) return;
        if (!_session.IsOpen || _current == null)
        {
            // Hint mode: the line appears only when the hint provider's controls are enabled and
            // return non-empty hint text.
            var hint = _hintProvider?.Controls;
            if (!_session.BlocksInput && _hintAllowed && _hintSnapshot != null && hint?.Enabled() == true && hint.Hint() is { Length: > 0 } text)
            {
                var selected = hint.Selected();
                var held = hint.HeldType();
                // The shown choice is the held type, then the manual selection, then what the
                // preferences choose among available names. For example, with nothing held and "X"
                // selected, it shows X in "Selected" mode.
                var current = held ?? selected ?? (hint.Preferences()?
                    .Choose(_hintSnapshot.Items.Where(item => item.IsAvailable).Select(item => item.Item.name)));
                var selectedItem = _hintSnapshot.Items.FirstOrDefault(item => item.Item.name == current);
                string selectedName = selectedItem == null ? "none" : Localize(selectedItem.Item.m_itemData.m_shared.m_name);
                string mode = hint.Stopped() ? "Stopped (release use)" : held != null ? "Holding" : selected == null ? "Auto" : "Selected";
                string line = $"{mode}: {selectedName} (inventory {selectedItem?.InventoryCount ?? 0}, storage {selectedItem?.StorageCount ?? 0}) | {text}";
                // A 700-wide box, centered horizontally, 155 units above the bottom edge.
                GUI.Box(new((Screen.width - 700) / 2f, Screen.height - 155, 700, 28), line);
            }
            return;
        }
        var controls = _activeProvider?.Controls;
        bool controlled = controls?.Enabled() == true;
        var preferences = controlled ? controls!.Preferences() : null;
        var names = _current.Items.Select(entry => entry.Item.name).ToArray();
        var order = preferences?.Order(names).ToList();
        // Ceiling division. With 10 items, (10+7)/8 = 2 pages. The page is clamped because a
        // refresh can shrink the list. Page two then shows 10-8 = 2 cells in one row of 2 columns.
        int pageCount = Math.Max(1, (_current.Items.Count + ItemsPerPage - 1) / ItemsPerPage);
        _page = Math.Min(_page, pageCount - 1);
        int firstIndex = _page * ItemsPerPage;
        int visibleCount = Math.Min(ItemsPerPage, _current.Items.Count - firstIndex);
        int columns = Math.Max(1, Math.Min(GridColumns, visibleCount));
        int rows = Math.Max(1, (visibleCount + GridColumns - 1) / GridColumns);
        // Cells are 158 wide with 7-unit gaps, a 165 stride. Four columns give 40+660-7 = 693. Two
        // columns give 363, so the 528 minimum applies.
        float baseWidth = Math.Max(528, 40 + columns * 165 - 7);
        float rowHeight = controlled ? 116 : 70, rowsTop = controlled ? 112 : 92;
        float rowsBottom = rowsTop + rows * rowHeight + (rows - 1) * 7;
        int controlsHeight = pageCount > 1 ? 30 : 0;
        float footerTop = rowsBottom + 8 + controlsHeight;
        float buttonsTop = footerTop + 42;
        float helpHeight = controlled ? 38 : 30;
        float baseHeight = buttonsTop + helpHeight + 10;
        _titleStyle ??= new(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
        _itemStyle ??= new(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        _detailStyle ??= new(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        _helpStyle ??= new(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleLeft, wordWrap = true };
        // Fits the layout plus a 60/30 margin on screen, never enlarging past 1.25. Coordinates
        // below are in scaled units, so the screen size is divided by scale before centering.
        float scale = Mathf.Min(1.25f, Mathf.Min(Screen.width / (baseWidth + 60), Screen.height / (baseHeight + 30)));
        // GUI matrix, depth, color and enabled are saved here and restored in finally, so later
        // drawing sees them unchanged even if this code throws.
        var previousMatrix = GUI.matrix;
        int previousDepth = GUI.depth;
        var previousColor = GUI.color;
        bool previousEnabled = GUI.enabled;
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new(scale, scale, 1));
        GUI.depth = -100;
        try
        {
            float left = (Screen.width / scale - baseWidth) / 2, width = baseWidth;
            float top = (Screen.height / scale - baseHeight) / 2, height = baseHeight;
            var blocker = new Rect(left, top, width, height);
            // Tints the white texture to draw a translucent dark backdrop behind the panel.
            GUI.color = new Color(0, 0, 0, .45f);
            GUI.DrawTextureWithTexCoords(blocker, Texture2D.whiteTexture, new Rect(0, 0, 1, 1), true);
            GUI.color = previousColor;
            GUI.Box(blocker, string.Empty);
            GUI.Label(new(left + 15, top + 12, width - 30, 35), Localize(_current.Name) + " - " +
                (controlled ? "input selection" : "input picker preview"), _titleStyle);
            GUI.Label(new(left + 20, top + 48, width - 40, controlled ? 60 : 38),
                controlled ? $"Current: {GetCurrentChoice(controls!, _current)}. Select a type, then Use highlighted.\n" +
                             "E uses it until changed, reset to Auto, or you leave.\nNothing moves from this menu." :
                             "Preview only: this view does not change what E adds.", _itemStyle);
            for (int visible = 0; visible < visibleCount; visible++)
            {
                int index = firstIndex + visible;
                var entry = _current.Items[index];
                int column = visible % GridColumns, row = visible / GridColumns;
                // Each row is centered on its own. With 6 visible, row one holds 2 cells, 2*165-7
                // = 323 wide.
                float rowWidth = Math.Min(GridColumns, visibleCount - row * GridColumns) * 165 - 7;
                float rowLeft = left + (width - rowWidth) / 2 + column * 165, rowTop = top + rowsTop + row * (rowHeight + 7);
                var cell = new Rect(rowLeft, rowTop, 158, rowHeight);
                GUI.color = _selected == entry.Item.name ? new(1, .88f, .58f) : previousColor;
                GUI.Box(cell, string.Empty);
                // Unavailable types can be highlighted only when controls are enabled; in preview
                // mode their button is disabled.
                GUI.enabled = previousEnabled && (entry.IsAvailable || controlled);
                // Invisible button over the icon and name; its tooltip becomes the help text while
                // hovered.
                if (GUI.Button(new(cell.x + 4, cell.y + 4, cell.width - 8, 34), new GUIContent(string.Empty,
                    controlled ? "Highlight this type, then choose Use highlighted. It stays selected for this input until changed or reset to Auto. No item is added until you press E." :
                                 "Preview only: highlighting this type does not change E behavior.")))
                    _selected = entry.Item.name;
                GUI.enabled = previousEnabled;
                GUI.color = previousColor;
                var icon = entry.Item.m_itemData.GetIcon();
                if (icon != null)
                {
                    var rect = icon.textureRect;
                    var texture = icon.texture;
                    // Converts the sprite's pixel rect into 0–1 coordinates within its atlas
                    // texture.
                    GUI.DrawTextureWithTexCoords(new(cell.x + 7, cell.y + 7, 28, 28), texture,
                        new(rect.x / texture.width, rect.y / texture.height, rect.width / texture.width, rect.height / texture.height));
                }
                GUI.Label(new(cell.x + 39, cell.y + 5, 113, 32), Localize(entry.Item.m_itemData.m_shared.m_name), _itemStyle);
                GUI.Label(new(cell.x + 4, cell.y + 37, cell.width - 8, 24), new GUIContent(
                    $"Inventory {entry.InventoryCount} | Storage {entry.StorageCount}",
                    "Current eligible counts, not a reservation. Availability can change before you press E."),
                    _detailStyle);
                if (controlled)
                {
                    bool hasOrder = preferences != null, excluded = hasOrder && preferences!.IsExcluded(entry.Item.name);
                    // Priority is the 1-based position in the order. It is 0 when there is no
                    // order or the name is missing, because IndexOf returns -1. Up needs a
                    // priority above 1; Down needs a position before the last.
                    int priority = order?.IndexOf(entry.Item.name) + 1 ?? 0;
                    string status = !hasOrder ? "Unavailable" : excluded ? "Never auto-add" : "Auto";
                    GUI.enabled = previousEnabled && hasOrder;
                    if (GUI.Button(new(cell.x + 5, cell.y + 63, cell.width - 10, 21), new GUIContent(status,
                        excluded ? "This type is excluded from automatic choices only; you can still select it manually." :
                                   "This type is eligible for automatic choices. Click to exclude it from automatic selection.")))
                        controls!.Save(preferences!.ToggleExcluded(entry.Item.name));
                    GUI.enabled = previousEnabled && hasOrder && priority > 1;
                    if (GUI.Button(new(cell.x + 5, cell.y + 88, 50, 24), new GUIContent("Up",
                        "Move this type earlier in the automatic input order.")))
                        controls!.Save(preferences!.MoveUp(entry.Item.name, names));
                    GUI.enabled = previousEnabled && hasOrder;
                    GUI.Label(new(cell.x + 57, cell.y + 88, 38, 24), new GUIContent($"#{priority}",
                        "This is the automatic input priority. Automatic choice selects an item type first; inventory is searched before storage within that type."), _detailStyle);
                    GUI.enabled = previousEnabled && hasOrder && priority > 0 && priority < order!.Count;
                    if (GUI.Button(new(cell.x + 97, cell.y + 88, 56, 24), new GUIContent("Down",
                        "Move this type later in the automatic input order.")))
                        controls!.Save(preferences!.MoveDown(entry.Item.name, names));
                    GUI.enabled = previousEnabled;
                }
            }
            // With no items, visibleCount is 0 and the loop draws nothing, so this message fills
            // the single row.
            if (_current.Items.Count == 0)
                GUI.Label(new(left + 20, top + rowsTop, width - 40, rowHeight), "No discovered inputs for this station.", _itemStyle);
            if (pageCount > 1)
            {
                float controlsTop = top + rowsBottom + 8;
                GUI.enabled = previousEnabled && _page > 0;
                if (GUI.Button(new(left + 30, controlsTop, 120, 24), new GUIContent("Previous",
                    "Show the previous group of input types.")))
                {
                    _page--;
                    // Changing page moves the highlight to the first item of the new page.
                    _selected = _current.Items[_page * ItemsPerPage].Item.name;
                }
                GUI.enabled = previousEnabled;
                GUI.Label(new(left + (width - 170) / 2, controlsTop, 170, 24), $"Page {_page + 1} of {pageCount}", _detailStyle);
                GUI.enabled = previousEnabled && _page < pageCount - 1;
                if (GUI.Button(new(left + width - 150, controlsTop, 120, 24), new GUIContent("Next",
                    "Show the next group of input types.")))
                {
                    _page++;
                    _selected = _current.Items[_page * ItemsPerPage].Item.name;
                }
                GUI.enabled = previousEnabled;
            }
            // From here top is the footer row; the help box below lands at the panel top plus
            // buttonsTop.
            top += footerTop;
            if (controlled)
            {
                float buttonLeft = left + (width - 486) / 2;
                GUI.enabled = previousEnabled && preferences != null;
                if (GUI.Button(new(buttonLeft, top, 160, 34), new GUIContent("Use automatic choice",
                    "Clear the manual type choice. This does not change priorities or exclusions.")))
                { controls!.Select(null); Close(); }
                // Enabled on the same test ApplySelection uses: the highlighted type must be
                // present and available.
                GUI.enabled = previousEnabled && preferences != null && _current != null &&
                    _current.Items.Any(entry => entry.Item.name == _selected && entry.IsAvailable);
                if (GUI.Button(new(buttonLeft + 168, top, 185, 34), new GUIContent("Use highlighted (Enter)",
                    "Use this exact type for this input until changed or reset to Auto. No item moves until you press E.")))
                    ApplySelection();
                GUI.enabled = previousEnabled;
                if (GUI.Button(new(buttonLeft + 361, top, 125, 34), new GUIContent("Close (Esc / B)",
                    "Close without changing your manual type choice.")))
                    Close();
            }
            else if (GUI.Button(new(left + (width - 200) / 2, top, 200, 34), new GUIContent("Close (Esc / B)",
                "Close the preview. E behavior is unchanged.")))
                Close();
            // A button above may have closed the picker, which drops the snapshot.
            if (_current == null) return;
            string help = GetHelpText(controlled, preferences, order, _current.Items, _selected);
            // A hovered control's tooltip replaces the computed help text.
            if (!string.IsNullOrWhiteSpace(GUI.tooltip)) help = GUI.tooltip;
            var helpArea = new Rect(left + 20, top + buttonsTop - footerTop, width - 40, helpHeight);
            GUI.Box(helpArea, string.Empty);
            GUI.Label(new(helpArea.x + 6, helpArea.y + 2, helpArea.width - 12, helpArea.height - 4), help, _helpStyle);
        }
        finally { GUI.matrix = previousMatrix; GUI.depth = previousDepth; GUI.color = previousColor; GUI.enabled = previousEnabled; }
    }

    internal void Unregister(InputPickerRegistration registration)
    {
        // An unknown registration is only detached.
        if (!_providers.Remove(registration.Provider)) { registration.Detach(); return; }
        if (ReferenceEquals(_activeProvider, registration.Provider)) Close();
        if (ReferenceEquals(_hintProvider, registration.Provider)) { _hintProvider = null; _hintSnapshot = null; }
        registration.Detach();
        // When the last provider leaves, the instance is dropped, the picker closes, the patches
        // are removed and the cursor is restored, so the next Register patches again.
        if (_providers.IsEmpty) { _instance = null; Close(); _harmony.UnpatchSelf(); RestoreCursor(); }
    }
    internal static void FilterPlayerInput(Player? player, ref bool allowed)
    {
        // Called with the game's allowed flag; only calls for the local player are affected.
        if (_instance == null || player != Player.m_localPlayer) return;
        var instance = _instance;
        // If something else denies input while the picker is open, the picker closes.
        if (!allowed && instance._session.IsOpen) instance.Close();
        // An open attempt runs at most once per frame, and never while a popup, the piece
        // selection or the radial menu is showing.
        if (allowed && !instance._session.BlocksInput && instance._lastOpenAttempt != Time.frameCount && !UnifiedPopup.IsVisible() && !Hud.IsPieceSelectionVisible() && !Hud.InRadial())
        {
            var opened = instance._providers.FindOpenTarget(player, key => ZInput.GetKeyDown(key),
                out var snapshot, out var attempted);
            // The frame is recorded whenever a provider was tried, even if nothing opened.
            if (attempted) instance._lastOpenAttempt = Time.frameCount;
            if (opened is { } provider)
            {
                instance._activeProvider = provider;
                instance._player = player;
                instance._current = snapshot;
                // The highlight starts at the saved manual choice only when controls are enabled.
                instance._selected = provider.Controls?.Enabled() == true ? provider.Controls.Selected() : null;
                instance._page = 0; instance._nextRefresh = Time.unscaledTime + .25f;
                instance._session.Open(Time.frameCount);
                // Unlocks and shows the cursor for the overlay; Close calls RestoreCursor so the
                // game camera can capture it again.
                ZCursor.LockState = CursorLockMode.None; ZCursor.Show();
            }
        }
        if (instance._session.BlocksInput)
        {
            // While the session blocks input, the caller sees input as denied.
            allowed = false;
        }
        instance._hintAllowed = allowed;
        // Each provider's controls observe the final allowed value once per frame, however many
        // times this is called.
        if (instance._lastObserveFrame != Time.frameCount)
        {
            instance._lastObserveFrame = Time.frameCount;
            foreach (var provider in instance._providers.All)
                provider.Controls?.Observe(player, allowed);
        }
    }


    private static string Localize(string text) => Localization.instance.Localize(text);
    /// <summary>
    /// True while any use, attack, secondary attack, B, menu button or Escape is held.
    /// </summary>
    private static bool ControlsHeld() => ZInput.GetButton("Use") || ZInput.GetButton("JoyUse") || ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack") || ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack") || ZInput.GetButton("JoyButtonB") || ZInput.GetButton("JoyMenu") || ZInput.GetKey(KeyCode.Escape);
    private static void RestoreCursor()
    {
        if (GameCamera.instance != null) GameCamera.instance.UpdateMouseCapture();
    }
    /// <summary>
    /// Throttled to every 0.25 seconds. Closes if the provider returns null or a different station.
    /// With 0 items, (0-1)/8 truncates to 0, so the page clamps to 0. A highlight on a vanished or
    /// no longer eligible type is cleared.
    /// </summary>
    private void Refresh()
    {
        if (Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + .25f;
        var refreshed = _activeProvider!.Snapshot(_player!);
        if (refreshed == null || refreshed.Station != _current!.Station)
        {
            Close(); return;
        }
        _current = refreshed; _page = Math.Min(_page, Math.Max(0, (_current.Items.Count - 1) / ItemsPerPage));
        if (!_current.Items.Any(entry => (entry.IsAvailable || _activeProvider.Controls?.Enabled() == true) && entry.Item.name == _selected)) _selected = null;
    }
    /// <summary>
    /// Steps left or right with wraparound. With 3 items and nothing highlighted, Right starts at 2
    /// and lands on (2+1+3)%3 = 0, and Left starts at 0 and lands on 2. Tries are capped at the
    /// item count, so the loop ends when no type is eligible. The page follows the new highlight.
    /// </summary>
    private void Navigate()
    {
        int direction = ZInput.GetKeyDown(KeyCode.LeftArrow) || ZInput.GetButtonDown("JoyDPadLeft") ? -1
            : ZInput.GetKeyDown(KeyCode.RightArrow) || ZInput.GetButtonDown("JoyDPadRight") ? 1 : 0;
        if (direction == 0) return;
        int index = -1;
        for (int i = 0; i < _current!.Items.Count; i++) if (_current.Items[i].Item.name == _selected) { index = i; break; }
        if (index < 0) index = direction > 0 ? _current.Items.Count - 1 : 0;
        for (int tries = 0; tries < _current.Items.Count; tries++)
        {
            index = (index + direction + _current.Items.Count) % _current.Items.Count;
            if (!_current.Items[index].IsAvailable
                && _activeProvider?.Controls?.Enabled() != true) continue;
            _selected = _current.Items[index].Item.name;
            _page = index / ItemsPerPage;
            return;
        }
    }
    /// <summary>
    /// Does nothing unless controls are enabled, preferences load, and the highlighted type is
    /// present and available; otherwise it stores the choice and closes.
    /// </summary>
    private void ApplySelection()
    {
        var controls = _activeProvider?.Controls;
        if (controls?.Enabled() != true || controls.Preferences() == null || _current == null || !_current.Items.Any(entry =>
            entry.Item.name == _selected && entry.IsAvailable)) return;
        controls.Select(_selected);
        Close();
    }
    /// <summary>
    /// Returns "Auto" with no manual choice, and "unavailable" when the chosen type is not in the
    /// snapshot.
    /// </summary>
    private static string GetCurrentChoice(InputPickerControls controls, InputPreviewSnapshot snapshot)
    {
        string? selected = controls.Selected();
        if (selected == null) return "Auto";
        var item = snapshot.Items.FirstOrDefault(entry => entry.Item.name == selected);
        return item == null ? "unavailable" : Localize(item.Item.m_itemData.m_shared.m_name);
    }
    /// <summary>
    /// Called from Draw, where order is built from these same preferences, so it is non-null
    /// whenever preferences is.
    /// </summary>
    private static string GetHelpText(bool controlled, InputPreferences? preferences,
        IReadOnlyList<string>? order, IReadOnlyList<InputPreviewItem> items, string? selected)
    {
        if (!controlled) return "Preview only: counts are informational; this view does not change E behavior.";
        if (preferences == null) return "Preferences are invalid or unavailable. Automatic insertion is blocked; see the log.";
        var item = items.FirstOrDefault(candidate => candidate.Item.name == selected);
        if (item == null) return "Auto uses priority order; inventory is preferred within a type. Never auto-add affects automatic choices only.";
        int priority = order!.ToList().IndexOf(item.Item.name) + 1;
        string status = preferences.IsExcluded(item.Item.name) ? "never auto-added" : "allowed for Auto";
        return $"{Localize(item.Item.m_itemData.m_shared.m_name)}: priority #{priority}, {status}. " +
            "Manual selection can still choose excluded types.";
    }
    /// <summary>
    /// While closed, this only clears fields, so the repeated calls from Update skip the session
    /// close and cursor restore.
    /// </summary>
    private void Close()
    {
        if (!_session.IsOpen) { _activeProvider = null; _current = null; _selected = null; _player = null; return; }
        _session.Close(Time.frameCount);
        _activeProvider = null;
        _current = null;
        _selected = null;
        _player = null;
        RestoreCursor();
    }
}

/// <summary>
/// Holds one mod's callbacks: whether it is on, its key, how to snapshot a station, and optional
/// controls. Without controls the picker is preview only.
/// </summary>
internal sealed class InputPickerProvider
{
    /// <summary>
    /// Throws ArgumentNullException for a null enabled, key or snapshot callback; controls may be
    /// null.
    /// </summary>
    internal InputPickerProvider(Func<bool> enabled, Func<KeyCode> key,
        Func<Player, InputPreviewSnapshot> snapshot, InputPickerControls? controls) { Enabled = enabled ?? throw new ArgumentNullException(nameof(enabled)); Key = key ?? throw new ArgumentNullException(nameof(key)); Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot)); Controls = controls; }
    internal Func<bool> Enabled { get; }
    internal Func<KeyCode> Key { get; }
    internal Func<Player, InputPreviewSnapshot> Snapshot { get; }
    internal InputPickerControls? Controls { get; }
}
