/*
 * Keeps an ordered list of picker providers and answers two questions against it: which provider
 * should open a picker for a key press, and which should show a hint. Both searches walk the
 * providers in registration order. Each returns the first enabled provider whose Snapshot for the
 * player is non-null, so earlier registrations win ties. Driver is simply the first registered
 * provider, or null when there are none.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMods.Common.InputSelection
{
    internal sealed class InputPickerProviderRegistry
    {
        /// <summary>
        /// Registration order matters: it is the search order for both finders and decides which
        /// provider is Driver.
        /// </summary>
        private readonly List<InputPickerProvider> _providers = new List<InputPickerProvider>();

        internal InputPickerProvider Driver => _providers.Count == 0 ? null : _providers[0];
        internal IReadOnlyList<InputPickerProvider> All => _providers;
        internal bool IsEmpty => _providers.Count == 0;

        internal void Add(InputPickerProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }
            // Duplicates are rejected so a provider is never searched twice, and Remove, which
            // drops a single occurrence, fully unregisters it.
            if (_providers.Contains(provider))
            {
                throw new InvalidOperationException("The input picker provider is already registered.");
            }
            _providers.Add(provider);
        }

        internal bool Remove(InputPickerProvider provider)
        {
            return _providers.Remove(provider);
        }

        /// <summary>
        /// attempted is true once any enabled provider's bound key was pressed, even if every such
        /// provider then gave a null snapshot. This lets callers tell a pressed key with nothing to
        /// show apart from no press at all.
        /// </summary>
        internal InputPickerProvider FindOpenTarget(
            Player player,
            Func<KeyCode, bool> keyPressed,
            out InputPreviewSnapshot snapshot,
            out bool attempted)
        {
            attempted = false;
            foreach (InputPickerProvider provider in _providers)
            {
                if (!provider.Enabled())
                {
                    continue;
                }

                KeyCode key = provider.Key();
                // KeyCode.None means the provider has no key bound, so it is skipped rather than
                // passed to keyPressed.
                if (key == KeyCode.None || !keyPressed(key))
                {
                    continue;
                }

                attempted = true;
                snapshot = provider.Snapshot(player);
                if (snapshot != null)
                {
                    return provider;
                }
            }

            snapshot = null;
            return null;
        }

        internal InputPickerProvider FindHintTarget(Player player, out InputPreviewSnapshot snapshot)
        {
            foreach (InputPickerProvider provider in _providers)
            {
                // A provider qualifies for a hint only if both it and its Controls are enabled. A
                // null Controls counts as disabled, because the null-conditional yields null,
                // which is not equal to true.
                if (!provider.Enabled() ||
                    provider.Controls?.Enabled() != true)
                {
                    continue;
                }

                snapshot = provider.Snapshot(player);
                if (snapshot != null)
                {
                    return provider;
                }
            }

            snapshot = null;
            return null;
        }
    }
}
