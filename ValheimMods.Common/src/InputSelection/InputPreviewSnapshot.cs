/*
 * Immutable view of one station for the picker: the station component, a display name and the list
 * of candidate items. The constructor rejects nulls and stores the items list as passed, so an
 * empty list is accepted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMods.Common.InputSelection
{
    public sealed class InputPreviewSnapshot
    {
        public InputPreviewSnapshot(
            Component station,
            string name,
            IReadOnlyList<InputPreviewItem> items)
        {
            if (station == null)
            {
                throw new ArgumentNullException(nameof(station));
            }

            Station = station;
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Items = items ?? throw new ArgumentNullException(nameof(items));
        }

        public Component Station { get; }
        public string Name { get; }
        public IReadOnlyList<InputPreviewItem> Items { get; }
    }
}
