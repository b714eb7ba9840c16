/*
 * Immutable per-station preference that holds a priority list and an exclusion set of prefab
 * names, stored as text in the form "a,b|c". Parse and Serialize round-trip that format, and each
 * editing method returns a new instance instead of changing this one. Order ranks accepted names
 * by priority first, then puts the rest in ordinal alphabetical order. Choose takes the first name
 * of that ranking that is not excluded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimMods.Common.InputSelection
{
    public sealed class InputPreferences
    {
        /// <summary>
        /// Priority keeps its given order and may name inputs the station does not currently
        /// accept; those entries are kept so their rank survives while the input is absent.
        /// </summary>
        private readonly string[] _priority;
        private readonly HashSet<string> _excluded;

        private InputPreferences(
            string[] priority,
            IEnumerable<string> excluded)
        {
            _priority = priority;
            _excluded = new HashSet<string>(excluded, StringComparer.Ordinal);
        }

        public static InputPreferences Parse(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // Exactly one pipe is required, so an empty string fails, while "|" parses to two
            // empty lists.
            string[] sections = value.Split('|');
            if (sections.Length != 2)
            {
                throw new FormatException("Input preferences must contain priority|exclusions.");
            }

            return new InputPreferences(
                ParseList(sections[0]),
                ParseList(sections[1]));
        }

        public bool IsExcluded(string prefabName)
        {
            return _excluded.Contains(prefabName);
        }

        public bool IsConfigured(string prefabName)
        {
            return _priority.Contains(prefabName) || _excluded.Contains(prefabName);
        }

        public string Serialize()
        {
            // Exclusions are sorted before joining so the text does not depend on hash-set order;
            // priority is written as stored because its order carries meaning.
            return string.Join(",", _priority) + "|" +
                   string.Join(",", _excluded.OrderBy(name => name, StringComparer.Ordinal));
        }

        public IReadOnlyList<string> Order(IEnumerable<string> accepted)
        {
            HashSet<string> acceptedSet = new HashSet<string>(accepted, StringComparer.Ordinal);
            // Example: priority [B, A] and accepted {A, C, B} give B, A, then C from the
            // alphabetical remainder.
            List<string> ordered = _priority.Where(acceptedSet.Contains).ToList();
            ordered.AddRange(acceptedSet.Except(ordered).OrderBy(name => name, StringComparer.Ordinal));
            return ordered;
        }

        public string Choose(IEnumerable<string> available)
        {
            // Returns null when every accepted name is excluded or nothing is available.
            return Order(available).FirstOrDefault(name => !IsExcluded(name));
        }

        public InputPreferences ToggleExcluded(string prefabName)
        {
            ValidateName(prefabName);
            HashSet<string> excluded = new HashSet<string>(_excluded, StringComparer.Ordinal);
            if (!excluded.Remove(prefabName))
            {
                excluded.Add(prefabName);
            }
            return new InputPreferences(_priority, excluded);
        }

        public InputPreferences MoveFirst(string prefabName, IEnumerable<string> accepted)
        {
            ValidateName(prefabName);
            // The moved name comes first, then the existing priority, then the current ranking of
            // accepted names, with later duplicates dropped. As a result every accepted name is
            // written into the priority list, which fixes their current order.
            string[] priority = new[] { prefabName }
                .Concat(_priority)
                .Concat(Order(accepted))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            return new InputPreferences(priority, _excluded);
        }

        public InputPreferences MoveUp(string prefabName, IEnumerable<string> accepted)
        {
            return Move(prefabName, accepted, -1);
        }

        public InputPreferences MoveDown(string prefabName, IEnumerable<string> accepted)
        {
            return Move(prefabName, accepted, 1);
        }

        private InputPreferences Move(
            string prefabName,
            IEnumerable<string> accepted,
            int direction)
        {
            ValidateName(prefabName);
            List<string> ordered = Order(accepted).ToList();
            int index = ordered.IndexOf(prefabName);
            if (index < 0)
            {
                throw new ArgumentException("The input type is not accepted by this station.", nameof(prefabName));
            }

            // Moving the first item up or the last item down returns this instance unchanged.
            int target = index + direction;
            if (target < 0 || target >= ordered.Count)
            {
                return this;
            }

            string neighbor = ordered[target];
            ordered[target] = ordered[index];
            ordered[index] = neighbor;

            // Preserve explicit priorities for inputs which are temporarily
            // absent by filling only the existing accepted-input slots.
            HashSet<string> acceptedSet = new HashSet<string>(ordered, StringComparer.Ordinal);
            IEnumerable<string> slots = _priority
                .Concat(ordered)
                .Distinct(StringComparer.Ordinal);
            // Example: priority [X, A, B] with X not accepted, accepted {A, B}, MoveDown A.
            // Ordered becomes [B, A] and the slots are X, A, B, so X stays, A's slot takes B and
            // B's slot takes A, giving [X, B, A]. Accepted names not yet in priority arrive
            // through Concat(ordered) and are appended.
            List<string> updated = new List<string>();
            int next = 0;
            foreach (string slot in slots)
            {
                if (acceptedSet.Contains(slot))
                {
                    updated.Add(ordered[next]);
                    next++;
                    continue;
                }

                updated.Add(slot);
            }
            return new InputPreferences(updated.ToArray(), _excluded);
        }

        /// <summary>
        /// An empty section means an empty list. Otherwise every comma-separated item must be a
        /// valid, unique name, so "a,,b" and "a, b" both fail.
        /// </summary>
        private static string[] ParseList(string value)
        {
            if (value.Length == 0)
            {
                return Array.Empty<string>();
            }

            string[] items = value.Split(',');
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string item in items)
            {
                ValidateName(item);
                if (!seen.Add(item))
                {
                    throw new FormatException("Duplicate input preference: " + item + ".");
                }
            }
            return items;
        }

        private static void ValidateName(string name)
        {
            // Names must survive the text format unchanged: no surrounding whitespace, and no
            // comma, pipe or control character that the next Parse would split on or reject.
            if (string.IsNullOrWhiteSpace(name) || name != name.Trim() ||
                name.Any(character => char.IsControl(character) || character == ',' || character == '|'))
            {
                throw new FormatException(
                    "Input preference identifiers cannot be blank, padded or contain commas, pipes or control characters.");
            }
        }
    }
}
