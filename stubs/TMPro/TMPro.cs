// Stand-in for TextMesh Pro, written from the plugin's calls: not the library. Text components hold their settings as data; no glyphs are laid out.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514 }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_FontAsset : UnityEngine.Object {}

    public class TMP_Text : MaskableGraphic
    {
        string value = "";
        public string text { get => value; set { this.value = value; SetVerticesDirty(); } }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
        public bool enableAutoSizing { get; set; }
        public Vector4 margin { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class TextMeshProUGUI : TMP_Text {}
}
