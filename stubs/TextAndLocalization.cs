// Stand-in for TextMeshPro (TMPro) and Unity's Localization (UnityEngine.Localization): text
// components as plain data, with no font rendering.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514 }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool enableAutoSizing { get; set; }
        /// <summary>An estimate: half an em a character on the widest line.</summary>
        public float preferredWidth
        {
            get
            {
                int widest = 0;
                foreach (var line in text.Split('\n')) widest = System.Math.Max(widest, line.Length);
                return widest * fontSize * .5f;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.Localization.Components
{
    /// <summary>Would write the localized string into its text; here it is only switched on or off.</summary>
    public class LocalizeStringEvent : MonoBehaviour { }
}

namespace UnityEngine.Localization.Settings
{
    /// <summary>Named by a using directive only; nothing is called on it.</summary>
    public static class LocalizationSettings { }
}
