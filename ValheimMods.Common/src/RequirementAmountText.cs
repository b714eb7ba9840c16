/*
 * Writes each requirement's carried and stored counts into extra text labels, cloned from the
 * row's amount label. It can raise the original amount text to make room and shrink the item name
 * to fit. Everything it changes can be undone: Clear puts the amount text back, restores the
 * name's saved font layout and blanks both labels. Apply creates a label the first time it has
 * text to show, then only updates it.
 */
using TMPro;
using UnityEngine;

namespace ValheimMods.Common;

internal static class RequirementAmountText
{
    /// <summary>
    /// The inline label is shifted below the amount text; the raised label takes the amount's own
    /// place, and the amount moves up.
    /// </summary>
    internal const string CountsLabelName = "jalrivia_res_counts";
    internal const string RaisedCountsLabelName = "jalrivia_res_counts_raised";
    internal static readonly Color CountsColor = new(1f, 0.843f, 0f, 1f);
    internal const float MinNameScale = 0.5f;
    /// <summary>
    /// Holds each name text's layout from before its first fit, until RestoreName puts it back. A
    /// second fit cannot overwrite it with values that are already shrunk.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<TMP_Text, NameLayout> _fittedNames = new();

    /// <summary>
    /// A snapshot of the name text's wrapping and font-size settings, taken before FitName changes
    /// them.
    /// </summary>
    private sealed class NameLayout
    {
        private readonly TextWrappingModes _wrapping;
        private readonly bool _autoSizing;
        private readonly float _fontSize;
        private readonly float _fontSizeMin;
        private readonly float _fontSizeMax;

        public NameLayout(TMP_Text name)
        {
            _wrapping = name.textWrappingMode;
            _autoSizing = name.enableAutoSizing;
            _fontSize = name.fontSize;
            _fontSizeMin = name.fontSizeMin;
            _fontSizeMax = name.fontSizeMax;
        }

        public void Restore(TMP_Text name)
        {
            name.enableAutoSizing = _autoSizing;
            name.fontSizeMin = _fontSizeMin;
            name.fontSizeMax = _fontSizeMax;
            name.textWrappingMode = _wrapping;
            // With auto-sizing on, TextMeshPro sets fontSize itself, so the saved size is written
            // back only when auto-sizing was off.
            if (!_autoSizing)
            {
                name.fontSize = _fontSize;
            }
        }
    }

    /// <summary>
    /// Either side is left empty when its count is zero or less: (3, 0) gives "3:", (0, 5) gives
    /// ":5", and (0, 0) gives an empty string, which hides the label.
    /// </summary>
    internal static string FormatCounts(int carried, int stored)
    {
        if (carried <= 0 && stored <= 0)
        {
            return string.Empty;
        }

        string carriedText = carried > 0 ? carried.ToString() : string.Empty;
        string storedText = stored > 0 ? stored.ToString() : string.Empty;
        return carriedText + ":" + storedText;
    }

    /// <summary>
    /// The raised label still sits where the amount text started, so moving the amount onto it with
    /// raised false puts the amount back in its place.
    /// </summary>
    internal static void Clear(Transform elementRoot)
    {
        Transform? raised = FindLabelRoot(elementRoot);
        TMP_Text? raisedLabel = raised == null ? null : raised.GetComponent<TMP_Text>();
        if (raisedLabel != null)
        {
            raisedLabel.text = string.Empty;
            PlaceAmount(elementRoot, raised!, false);
        }

        // Runs even when no raised label exists, so a fitted name always gets its layout back.
        RestoreName(elementRoot);

        Transform? inline = elementRoot == null ? null : elementRoot.Find(CountsLabelName);
        TMP_Text? inlineLabel = inline == null ? null : inline.GetComponent<TMP_Text>();
        if (inlineLabel != null)
        {
            inlineLabel.text = string.Empty;
        }
    }

    internal static void ClearAll(GameObject[]? elements)
    {
        if (elements is null)
        {
            return;
        }

        foreach (GameObject element in elements)
        {
            if (element != null)
            {
                Clear(element.transform);
            }
        }
    }

    /// <summary>
    /// FitName runs only when there is text, so a row with nothing to show keeps its name layout.
    /// </summary>
    internal static void Apply(Transform elementRoot, int carried, int stored, bool raiseAmount = false, bool fitName = false)
    {
        string text = FormatCounts(carried, stored);
        string labelName = raiseAmount ? RaisedCountsLabelName : CountsLabelName;
        Transform? labelRoot = elementRoot == null ? null : elementRoot.Find(labelName);
        if (labelRoot == null)
        {
            // A missing label with nothing to show needs no label, so rows with zero counts never
            // get clones.
            if (text.Length == 0)
            {
                return;
            }
            // placeBelow is the inverse of raiseAmount. An inline label is dropped below the
            // amount text; a raised label keeps the amount's position.
            labelRoot = CreateLabel(elementRoot, labelName, !raiseAmount);
            if (labelRoot == null)
            {
                return;
            }
        }

        TMP_Text? label = labelRoot.GetComponent<TMP_Text>();
        if (label == null)
        {
            return;
        }

        label.text = text;
        if (raiseAmount)
        {
            PlaceAmount(elementRoot, labelRoot, text.Length > 0);
        }
        if (fitName && text.Length > 0)
        {
            FitName(elementRoot);
        }
    }

    /// <summary>
    /// Looks for the inline label first and falls back to the raised one, so callers get either
    /// kind.
    /// </summary>
    internal static TMP_Text? FindLabel(Transform elementRoot)
    {
        Transform? root = elementRoot == null ? null : elementRoot.Find(CountsLabelName);
        if (root == null)
        {
            root = FindLabelRoot(elementRoot);
        }
        return root == null ? null : root.GetComponent<TMP_Text>();
    }

    private static Transform? FindLabelRoot(Transform elementRoot) =>
        elementRoot == null ? null : elementRoot.Find(RaisedCountsLabelName);

    /// <summary>
    /// Returns null when the row has no res_amount text, so Apply leaves that row unchanged.
    /// </summary>
    private static Transform? CreateLabel(Transform elementRoot, string labelName, bool placeBelow)
    {
        Transform? amount = elementRoot == null ? null : elementRoot.Find("res_amount");
        TMP_Text? template = amount == null ? null : amount.GetComponent<TMP_Text>();
        if (template == null)
        {
            return null;
        }

        // The clone copies the amount text's font, alignment and size. The lines that follow turn
        // off auto-sizing and wrapping so the count keeps the template's size and stays on one
        // line.
        GameObject label = UnityEngine.Object.Instantiate(amount!.gameObject, elementRoot);
        label.name = labelName;
        TMP_Text? text = label.transform.GetComponent<TMP_Text>();
        if (text == null)
        {
            return null;
        }

        text.enableAutoSizing = false;
        text.fontSize = template!.fontSize;
        text.overflowMode = TextOverflowModes.Overflow;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.color = CountsColor;
        if (placeBelow)
        {
            RectTransform? rect = label.transform as RectTransform;
            if (rect is not null)
            {
                // Moves the label down by exactly its own height. If the label is 30 units tall,
                // it ends up 30 units below the amount text.
                rect.anchoredPosition -= new Vector2(0f, rect.rect.height);
            }
        }
        return label.transform;
    }

    /// <summary>
    /// The name auto-sizes between its current size and MinNameScale of it: a 24-point name may
    /// shrink down to 12 points and never grows.
    /// </summary>
    private static void FitName(Transform elementRoot)
    {
        Transform? nameRoot = elementRoot.Find("res_name");
        TMP_Text? name = nameRoot == null ? null : nameRoot.GetComponent<TMP_Text>();
        // The ContainsKey check makes fitting idempotent. Calling it again before a restore
        // changes nothing and keeps the first snapshot.
        if (name == null || _fittedNames.ContainsKey(name))
        {
            return;
        }

        _fittedNames[name] = new NameLayout(name);
        if (!name.enableAutoSizing)
        {
            name.fontSizeMax = name.fontSize;
            name.fontSizeMin = name.fontSize * MinNameScale;
            name.enableAutoSizing = true;
        }
        name.textWrappingMode = TextWrappingModes.NoWrap;
    }

    /// <summary>
    /// The entry is removed before restoring, so a later FitName takes a fresh snapshot.
    /// </summary>
    private static void RestoreName(Transform elementRoot)
    {
        Transform? nameRoot = elementRoot == null ? null : elementRoot.Find("res_name");
        TMP_Text? name = nameRoot == null ? null : nameRoot.GetComponent<TMP_Text>();
        if (name != null && _fittedNames.TryGetValue(name, out NameLayout? layout))
        {
            _fittedNames.Remove(name);
            layout.Restore(name);
        }
    }

    private static void PlaceAmount(Transform elementRoot, Transform labelRoot, bool raised)
    {
        Transform? amount = elementRoot.Find("res_amount");
        RectTransform? amountRect = amount as RectTransform;
        if (amountRect is not null)
        {
            RectTransform? labelRect = labelRoot as RectTransform;
            if (labelRect is not null)
            {
                // When raised, the amount text sits one amount-height above the label; otherwise
                // it sits on the label, where it started.
                amountRect.anchoredPosition = raised
                    ? labelRect.anchoredPosition + new Vector2(0f, amountRect.rect.height)
                    : labelRect.anchoredPosition;
            }
        }
    }
}
