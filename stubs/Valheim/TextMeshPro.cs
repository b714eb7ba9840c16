/*
 * Stand-in for the TextMeshPro text component: the layout settings that requirement rows use.
 */
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// TextMeshPro's real enums have more members, such as masking and page overflow.
    /// </summary>
    public enum TextWrappingModes { NoWrap, Normal }

    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
    }
}
