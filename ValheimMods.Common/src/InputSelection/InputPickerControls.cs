/*
 * Holds the nine callbacks an input picker uses to read its settings and selection and to report
 * input, so the picker needs no direct access to its host's state.
 */
using System;
using UnityEngine;

namespace ValheimMods.Common.InputSelection
{
    public sealed class InputPickerControls
    {
        /// <summary>
        /// Every callback is required. A null argument throws ArgumentNullException naming that
        /// parameter; the checks run in declaration order, so the first null one is the one
        /// reported.
        /// </summary>
        public InputPickerControls(
            Func<bool> enabled, Func<InputPreferences> preferences, Action<InputPreferences> save,
            Func<string> selected, Action<string> select, Action<Player, bool> observe,
            Func<string> hint, Func<string> heldType, Func<bool> stopped)
        {
            Enabled = enabled ?? throw new ArgumentNullException("enabled");
            Preferences = preferences ?? throw new ArgumentNullException("preferences");
            Save = save ?? throw new ArgumentNullException("save");
            Selected = selected ?? throw new ArgumentNullException("selected");
            Select = select ?? throw new ArgumentNullException("select");
            Observe = observe ?? throw new ArgumentNullException("observe");
            Hint = hint ?? throw new ArgumentNullException("hint");
            HeldType = heldType ?? throw new ArgumentNullException("heldType");
            Stopped = stopped ?? throw new ArgumentNullException("stopped");
        }
        public Func<bool> Enabled { get; }
        public Func<InputPreferences> Preferences { get; }
        public Action<InputPreferences> Save { get; }
        public Func<string> Selected { get; }
        public Action<string> Select { get; }
        public Action<Player, bool> Observe { get; }
        public Func<string> Hint { get; }
        public Func<string> HeldType { get; }
        public Func<bool> Stopped { get; }
    }
}
