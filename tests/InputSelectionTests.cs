/*
 * Tests the input picker in two ways: through a scripted game host, and by building its parts
 * directly. The game-level tests share one scene, then drive key presses, frames and GUI clicks.
 * They check the drawn labels, the session's selected input, the saved preference string and patch
 * removal on unload. The other tests check InputTypeSession latching, InputPreferences parsing and
 * ranking, InputPreviewSession frame and release blocking, and provider lookup in the registry.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMods.Common.InputSelection;
using Xunit;

namespace ValheimMods.Tests
{
    public sealed class InputSelectionTests : GameTest
    {
        /// <summary>
        /// Shared scene: a smelter, three coal and one ore carried, and a chest at distance 5
        /// holding five coal and two wood. The registration line chooses the picker variant, and F8
        /// plus one frame opens it.
        /// </summary>
        private void OpenPicker(string registration)
        {
            Do("station $piece_smelter", "carry Coal 3", "carry Ore 1", "chest near 5 Coal:5 Wood:2", "at $piece_smelter", registration, "press F8", "frame");
        }

        private void Click(string text, int index = 1)
        {
            // A frame follows the click so that its effect, such as a saved preference, shows up
            // in the next asserts.
            GUI.Click(text, index);
            Host.Frame();
        }

        [Fact]
        public void L1_ThePickerOpensOnItsKeyBlocksInputAndStoresTheHighlightedChoice()
        {
            OpenPicker("picker F8 controls");
            // While the picker is open, player input is suppressed and the cursor is unlocked.
            Assert.False(Player.TakeInput());
            Assert.Equal(CursorLockMode.None, ZCursor.LockState);
            Do("press RightArrow", "frame");
            // The highlighted choice is now coal, with counts that match the scene: three carried,
            // five in the chest.
            Assert.Contains("Label: Inventory 3 | Storage 5", GUI.Drawn);
            Assert.Contains("Label: $piece_smelter - input selection", GUI.Drawn);

            Do("press Return", "frame 3");
            Assert.Equal("Coal", Host.Session.Selected);
            Assert.True(Player.TakeInput());
            // After confirming, the hint box names the chosen item, its counts and the key that
            // reopens the picker.
            Assert.Contains("Box: Selected: $item_coal (inventory 3, storage 5) | F8: choose input", GUI.Drawn);

            Do("press F8", "frame");
            Click("Use automatic choice");
            // The automatic choice clears the stored selection back to null.
            Assert.Null(Host.Session.Selected);
            Do("frame", "press F8", "frame", "press Escape", "frame 2");
            Assert.False(Menu.IsVisible());
            Assert.DoesNotContain(GUI.Drawn, call => call.Contains("input selection"));

            // Unloading must remove the patch on Player.TakeInput that this harmony id owns.
            Host.Unload();
            Assert.DoesNotContain("examplemodder.valheim.inputpickerpreview", Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "TakeInput")).Owners);
        }

        [Fact]
        public void L1_WithoutControlsThePickerIsAPreviewOnly()
        {
            OpenPicker("picker F8");
            Do("press RightArrow", "frame", "press Return", "frame");

            // Without the controls token the title says preview, and pressing Return stores
            // nothing.
            Assert.Contains("Label: $piece_smelter - input picker preview", GUI.Drawn);
            Assert.Null(Host.Session.Selected);
        }

        [Fact]
        public void L2_ExclusionAndOrderButtonsSaveRoundTrippingPreferences()
        {
            OpenPicker("picker F8 controls");
            Host.Frame();
            Click("Auto");
            // The preference string is the order list, then "|", then the excluded list. Clicking
            // Auto on coal while no order is saved yields "|Coal".
            Assert.Equal("|Coal", Host.Preferences);
            Click("Down");
            // Moving coal down writes the whole current order of known inputs, so coal now follows
            // ore, and the exclusion stays.
            Assert.Equal("Ore,Coal,Wood|Coal", Host.Preferences);
            Assert.Equal(Host.Preferences, InputPreferences.Parse(Host.Preferences).Serialize());
            // An empty entry between commas is refused.
            Assert.Throws<FormatException>(() => InputPreferences.Parse("a,,b|"));
        }

        [Fact]
        public void L3_AHeldUseLatchesItsTypeAndStopsWhenTheTargetChanges()
        {
            InputTypeSession session = new();
            string[] both = { "a", "b" };
            // A first observation on forge with the second flag set starts a use, which resolves
            // by preference to b.
            session.Observe("forge", true, true, false);
            Assert.Equal("b", session.Resolve(InputPreferences.Parse("b|"), both));
            session.Observe("forge", true, false, false);
            // On the same target with that flag cleared, the latched b wins even though the
            // preferences now favour a.
            Assert.Equal("b", session.Resolve(InputPreferences.Parse("a|"), both));

            session.Observe("kiln", true, false, false);
            // Changing the target while held stops the session, and it resolves to nothing.
            Assert.Null(session.Resolve(InputPreferences.Parse("a|"), both));
            Assert.True(session.IsStopped);

            session.Select("a");
            session.Observe("kiln", true, true, false);
            // An explicit selection overrides the preferences on the next started use.
            Assert.Equal("a", session.Resolve(InputPreferences.Parse("b|"), both));
        }

        [Fact]
        public void ContinueModeStartsAfreshOnANewTargetWhileHeld()
        {
            InputTypeSession session = new(continueAcrossTargets: true);
            session.Observe("forge", true, true, false);
            Assert.Equal("b", session.Resolve(InputPreferences.Parse("b|"), new[] { "a", "b" }));

            // With continueAcrossTargets, a new target restarts resolution: only a is available,
            // so a is chosen despite the preference for b.
            session.Observe("kiln", true, false, false);
            Assert.Equal("a", session.Resolve(InputPreferences.Parse("b|"), new[] { "a" }));
            // The same target with the last flag set resolves to null.
            session.Observe("kiln", true, false, true);
            Assert.Null(session.Resolve(InputPreferences.Parse("b|"), new[] { "a" }));
        }

        [Theory]
        [InlineData("")]
        [InlineData("a|b|c")]
        [InlineData(" a|")]
        [InlineData("a,a|")]
        public void MalformedPreferencesAreRefused(string text)
        {
            // The refused cases are an empty string, more than one separator, surrounding
            // whitespace and a duplicate entry.
            Assert.Throws<FormatException>(() => InputPreferences.Parse(text));
        }

        [Fact]
        public void PreferencesOrderChooseAndMoveKeepTheRankOfAbsentInputs()
        {
            InputPreferences preferences = InputPreferences.Parse("x,b,a|a");
            // Listed inputs keep their preference rank; unlisted c comes last; x is ignored
            // because it is absent.
            Assert.Equal(new[] { "b", "a", "c" }, preferences.Order(new[] { "a", "b", "c" }));
            // a is excluded, so c is chosen even though c is unranked.
            Assert.Equal("c", preferences.Choose(new[] { "a", "c" }));
            // Moving b down among a and b swaps the two, while absent x keeps its first slot.
            Assert.Equal("x,a,b|a", preferences.MoveDown("b", new[] { "a", "b" }).Serialize());
            // Effective order b,a,c; moving a up gives a,b,c; c is appended after x, which stays
            // in place.
            Assert.Equal("x,a,b,c|a", preferences.MoveUp("a", new[] { "a", "b", "c" }).Serialize());
        }

        [Fact]
        public void PreviewSessionIgnoresTheOpeningFrameAndBlocksUntilControlsAreReleased()
        {
            InputPreviewSession session = new();
            session.Open(5);
            // Input on the frame that opened the session is ignored, so the opening key is not
            // handled twice.
            Assert.False(session.CanProcessInput(5));
            Assert.True(session.CanProcessInput(6));

            session.Close(7);
            session.UpdateRelease(7, false);
            session.UpdateRelease(8, true);
            // After closing, input stays blocked while frame 8 reports controls held, and clears
            // only once they are released.
            Assert.True(session.BlocksInput);
            session.UpdateRelease(8, false);
            Assert.False(session.BlocksInput);
        }

        [Fact]
        public void ProviderRegistryRefusesDuplicatesAndOpensTheFirstProviderWithASnapshot()
        {
            InputPreviewSnapshot snapshot = new(Player, "station", Array.Empty<InputPreviewItem>());
            InputPickerProvider unbound = new(() => true, () => KeyCode.None, _ => snapshot, null);
            InputPickerProvider empty = new(() => true, () => KeyCode.F8, _ => null!, null);
            InputPickerProvider open = new(() => true, () => KeyCode.F8, _ => snapshot, null);
            InputPickerProviderRegistry registry = new();
            registry.Add(unbound);
            registry.Add(empty);
            registry.Add(open);
            // Adding the same provider instance twice throws.
            Assert.Throws<InvalidOperationException>(() => registry.Add(open));

            // With F8 pressed, the provider whose key is None and the one whose snapshot is null
            // are passed over, and the third provider is returned.
            Assert.Same(open, registry.FindOpenTarget(Player, key => key == KeyCode.F8, out InputPreviewSnapshot found, out bool attempted));
            Assert.Same(snapshot, found);
            Assert.Null(registry.FindOpenTarget(Player, key => false, out _, out attempted));
            // When no key is pressed, nothing opens and no attempt is reported.
            Assert.False(attempted);
            // Driver is the first provider added, whatever its key.
            Assert.Same(unbound, registry.Driver);
        }
    }
}
