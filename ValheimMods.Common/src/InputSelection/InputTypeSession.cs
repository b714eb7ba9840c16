/*
 * Decides which input type a station loading action may insert while a control is held. Callers
 * feed Observe every frame with the current context and control state, then call Resolve to get
 * the type to insert. The result is latched, so it stays the same for the rest of the hold. Select
 * overrides the preferences for the current target, Stop halts insertion, and Clear resets
 * everything.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValheimMods.Common.InputSelection
{
    public sealed class InputTypeSession
    {
        /// <summary>
        /// When set, keeping the control held while moving onto a new non-null context starts a
        /// fresh target instead of stopping insertion.
        /// </summary>
        private readonly bool _continueAcrossTargets;
        private bool _held;
        private bool _stopped;
        private string _latched;
        private object _target;

        public InputTypeSession(bool continueAcrossTargets = false)
        {
            _continueAcrossTargets = continueAcrossTargets;
        }

        // The context identifies the station/load session; Selected belongs
        // to the current target and resets before another one begins.
        public object Context { get; private set; }
        public string Selected { get; private set; }
        public bool CanInsert => Context != null && _held && !_stopped;
        public string HeldType => _latched;
        public bool IsStopped => _held && _stopped;

        public void Observe(
            object context,
            bool held,
            bool pressed,
            bool interrupted)
        {
            // Must be computed before Context is overwritten; it is true on any change, including
            // a change to or from null.
            bool contextEnded = Context != context;
            Context = context;
            if (_continueAcrossTargets && _held && held && !pressed)
            {
                if (context != null && context != _target)
                {
                    _target = context;
                    Selected = null;
                    _latched = null;
                    _stopped = false;
                }
            }
            else
            {
                if (_target != context)
                {
                    _target = context;
                    Selected = null;
                }
                // Releasing or freshly pressing the control starts over. Staying held while the
                // context changes stops insertion until the next press.
                if (!held || pressed)
                {
                    _latched = null;
                    _stopped = false;
                }
                else if (contextEnded && _held)
                {
                    _stopped = true;
                }
            }

            _held = held;
            // An interruption while the control is held stops insertion, even on a target that was
            // just switched to.
            if (interrupted && held)
            {
                _stopped = true;
            }
        }

        public void Select(string prefabName)
        {
            Selected = prefabName;
            _latched = null;
            // An explicit pick stops a hold in progress. A new press then resets the stop and, on
            // the same target, keeps the selection, which is inserted from then on.
            _stopped = _held;
        }

        public string Resolve(
            InputPreferences preferences,
            IEnumerable<string> available)
        {
            if (!CanInsert)
            {
                return null;
            }

            // In continue mode, a latched type that the new target lacks is dropped so a fresh
            // choice is made. available is materialised once because Choose enumerates it again.
            if (_continueAcrossTargets && Selected == null && _latched != null)
            {
                ICollection<string> availableNames =
                    available as ICollection<string> ?? available.ToList();
                available = availableNames;
                if (!availableNames.Contains(_latched))
                {
                    _latched = null;
                }
            }

            // Precedence is the existing latch, then the explicit selection, then the preferences.
            // Choose may return null, which leaves nothing latched.
            _latched = _latched ?? Selected ?? preferences.Choose(available);
            return _latched;
        }

        public bool Stop()
        {
            // Returns true only for the call that actually stopped a running session.
            bool wasRunning = CanInsert;
            _stopped = true;
            return wasRunning;
        }

        public void Clear()
        {
            Context = null;
            Selected = null;
            _latched = null;
            _target = null;
            _stopped = false;
            _held = false;
        }
    }
}
